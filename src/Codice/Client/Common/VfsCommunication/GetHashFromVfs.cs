/*
 * Fetches a file's stored hash from a virtual file system through a companion stream named after
 * the path and algorithm, checking a two-byte header before the hash bytes; any mismatch, short
 * read or exception returns false with an empty hash.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.Utils;
using Codice.LogWrapper;

namespace Codice.Client.Common.VfsCommunication
{
    static class GetHashFromVfs
    {
        internal static bool TryGetHashInfo(
            string path, HashAlgorithmType hashAlgorithmType, out HashInfo hash)
        {
            hash = HashInfo.Empty;

            try
            {
                // For "a.txt" with algorithm byte 2, the stream name is "a.txt@2@0@hash".
                string hashStreamName = path + "@" + (byte)hashAlgorithmType + "@0@hash";

                using (FileStream infoStream = new FileStream(
                    hashStreamName, FileMode.Open, FileAccess.Read))
                {
                    // Only 0 lets reading continue; -1 at end of stream also fails.
                    int isNull = infoStream.ReadByte();

                    if (isNull != 0)
                        return false;

                    byte algoType = (byte)infoStream.ReadByte();

                    // The stored algorithm must match the requested one, so the hash length is
                    // correct.
                    if (algoType != (byte)hashAlgorithmType)
                        return false;

                    byte[] hashBytes = new byte[CryptoServices.GetHashLengthInBytes(hashAlgorithmType)];

                    // A short read counts as failure and is not retried.
                    int bytesRead = infoStream.Read(hashBytes, 0, hashBytes.Length);

                    if (bytesRead != hashBytes.Length)
                        return false;

                    hash = new HashInfo(hashAlgorithmType, hashBytes);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown, so callers only see false.
                mLog.ErrorFormat("Error retrieving the hash from VFS for '{0}': {1}{2}{3}",
                    path, ex.Message, Environment.NewLine, ex.StackTrace);
                return false;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("VfsCommunication");
    }
}
