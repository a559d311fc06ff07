/*
 * Keeps the purge extension caches current by reading only the strings appended to a locked file
 * since the last refresh. A call does nothing while the file's last write time is not newer than
 * the saved one. Otherwise it seeks to the saved offset, which starts at 10, and reads strings
 * until the file size. Each string's start position is used as its offset, then the new position
 * and write time are saved. The reader is released in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;
using Codice.Utils;

namespace DatalayerFs.Caches.Loaders
{
    public class PurgeExtensionUpdateLoader :
        ThreadSafeBidirectionalCache<string, uint>.ILoader
    {
        public PurgeExtensionUpdateLoader(LockedStorageFile purgeExtensionFile)
        {
            mPurgeExtensionFile = purgeExtensionFile;
        }

        bool ThreadSafeBidirectionalCache<string, uint>.ILoader.UpdateContentIfNeeded(
            Dictionary<string, uint> directCache,
            Dictionary<uint, string> reverseCache)
        {
            if (mPurgeExtensionFile.GetLastWriteUtcTime() <= mLastReadTime)
                return false;

            long fileSize;
            PlasticBinaryReader reader = mPurgeExtensionFile.AcquireBinaryReader(out fileSize);

            try
            {
                // Seeking to the saved offset skips strings that are already cached; the first
                // call starts at byte 10.
                reader.Seek(mLastReadOffset, SeekOrigin.Begin);

                while (reader.Position < fileSize)
                {
                    // The key is the string's start position, captured before ReadString moves the
                    // reader past it.
                    uint offset = (uint)reader.Position;
                    string itemName = reader.ReadString();

                    // reverseCache is checked only when directCache had to grow; both receive one
                    // entry per string.
                    if (ResizeDictionary.ResizeIfFull(directCache))
                        ResizeDictionary.ResizeIfFull(reverseCache);

                    directCache[itemName] = offset;
                    reverseCache[offset] = itemName;
                }

                // The position after the last string becomes the next starting point, and the
                // write time read here becomes the new comparison value.
                mLastReadOffset = reader.Position;
                mLastReadTime = mPurgeExtensionFile.GetLastWriteUtcTime();

                return true;
            }
            finally
            {
                mPurgeExtensionFile.ReleaseReader(reader);
            }
        }

        DateTime mLastReadTime = DateTime.MinValue;
        long mLastReadOffset = 10;
        readonly LockedStorageFile mPurgeExtensionFile;
    }
}
