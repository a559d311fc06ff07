/*
 * Keeps the SEID caches current by reading only the rows appended to a locked SEID file. A call
 * does nothing while the file's last write time is not newer than the saved one. Otherwise it
 * seeks to the saved offset and reads rows one by one until the file size, adding each row in both
 * directions. It then saves the new position and write time. SetAlreadyReadContent lets a caller
 * that has already read part of the file start from that point instead of byte 10.
 */
using System;
using System.Collections.Generic;
using System.IO;

using DatalayerFs.Serializers;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Utils;

namespace DatalayerFs.Caches.Loaders
{
    internal class SeidUpdateLoader : ThreadSafeBidirectionalCache<int, SEID>.ILoader
    {
        internal SeidUpdateLoader(LockedStorageFile seidFile)
        {
            mSeidFile = seidFile;
        }

        /// <summary>
        /// Call this before the first update so that rows up to readOffset, written no later than
        /// readTime, are not read twice.
        /// </summary>
        internal void SetAlreadyReadContent(long readOffset, DateTime readTime)
        {
            mLastReadOffset = readOffset;
            mLastReadTime = readTime;
        }

        bool ThreadSafeBidirectionalCache<int, SEID>.ILoader.UpdateContentIfNeeded(
            Dictionary<int, SEID> directCache,
            Dictionary<SEID, int> reverseCache)
        {
            // A write time equal to the saved one counts as unchanged, so the call returns false
            // without reading.
            if (mSeidFile.GetLastWriteUtcTime() <= mLastReadTime)
                return false;

            long fileSize;
            PlasticBinaryReader reader = mSeidFile.AcquireBinaryReader(out fileSize);
            try
            {
                reader.Seek(mLastReadOffset, SeekOrigin.Begin);

                while (reader.Position < fileSize)
                {
                    // A new row is built for each iteration and filled by ReadRow.
                    SeidRow row = new SeidRow();

                    SeidReader.ReadRow(ref row, reader);

                    // reverseCache is checked only when directCache had to grow; both receive one
                    // entry per row.
                    if (ResizeDictionary.ResizeIfFull(directCache))
                        ResizeDictionary.ResizeIfFull(reverseCache);

                    FillSeidIdCaches.AddSeid(row, directCache, reverseCache);
                }

                // The position after the last row becomes the next starting point.
                mLastReadOffset = reader.Position;
                mLastReadTime = mSeidFile.GetLastWriteUtcTime();

                return true;
            }
            finally
            {
                mSeidFile.ReleaseReader(reader);
            }
        }

        DateTime mLastReadTime = DateTime.MinValue;
        long mLastReadOffset = 10;
        readonly LockedStorageFile mSeidFile;
    }
}
