using System;
using System.IO;

using Codice.Client.BaseCommands.Sync.Pull.Trees;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.Utils;

namespace Codice.GitRepo.Data.Upload
{
    /// <summary>
    /// First stage of the upload of new git data: reads the file of a new revision in segments
    /// of at most SEGMENT_SIZE bytes and queues them, uncompressed, for the compressors. Each
    /// segment's length is added to the size limit before it is read, so reading waits while too
    /// much data is on its way to the store. The hash, when still empty, is computed on the way
    /// and set on the check-in data, with its size.
    /// </summary>
    internal static class Reader
    {
        internal static void ReadData(
            GitPullerNewDataCheckinData newData,
            HashAlgorithmType hashAlgorithmType,
            UploaderQueue<ObjectData> pendingToCompress,
            UploadingSizeLimit sizeLimit)
        {
            using (FileStream stream = new FileStream(
                newData.DiskPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long totalSize = stream.Length;
                bool bComputeHash = newData.Hash.IsEmpty;

                IHashingAlgorithm hashing = bComputeHash ?
                    CryptoServices.GetHashAlgorithmFromType(hashAlgorithmType, totalSize) :
                    null;

                try
                {
                    if (totalSize == 0)
                    {
                        // An empty file is one empty last segment.
                        pendingToCompress.Enqueue(BuildObjectData(
                            newData.NewId, Array.Empty<byte>(), 0, 0, true));
                    }

                    long remaining = totalSize;
                    ulong segment = 0;

                    while (remaining > 0)
                    {
                        int chunk = (int)Math.Min(SEGMENT_SIZE, remaining);

                        sizeLimit.AddSize(chunk);

                        byte[] buffer = new byte[chunk];
                        ReadExactly(stream, buffer, chunk, newData.DiskPath);

                        remaining -= chunk;

                        if (hashing != null)
                            hashing.TransformBlock(buffer, 0, chunk, null, 0);

                        pendingToCompress.Enqueue(BuildObjectData(
                            newData.NewId, buffer, chunk, segment, remaining == 0));

                        segment++;
                    }

                    newData.Size = totalSize;

                    if (hashing == null)
                        return;

                    hashing.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                    newData.Hash = new HashInfo(hashAlgorithmType, hashing.Hash);
                }
                finally
                {
                    if (hashing != null)
                        hashing.Dispose();
                }
            }
        }

        static void ReadExactly(Stream stream, byte[] buffer, int count, string path)
        {
            int offset = 0;

            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);

                if (read == 0)
                    throw new EndOfStreamException(string.Format(
                        "The file {0} ended before its {1} bytes were read", path, count));

                offset += read;
            }
        }

        static ObjectData BuildObjectData(
            long revId, byte[] data, int dataLen, ulong segment, bool bLast)
        {
            return new ObjectData
            {
                Data = data,
                DataLen = dataLen,
                CompressionType = (short)EnumCompressionType.None,
                DataType = RevisionDataType.DataInDB,
                FIdObject = revId,
                Segment = segment,
                bLast = bLast
            };
        }

        // the same 4 MB block FileUploader stores at once
        const int SEGMENT_SIZE = 4194304;
    }
}
