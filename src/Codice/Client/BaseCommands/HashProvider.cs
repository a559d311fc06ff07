/*
 * Hashes data fed to it in chunks. ComputeBytes adds blocks, and GetHashCode adds one last chunk,
 * finalizes the hash, wraps it in a HashInfo and disposes the algorithm, so an instance yields a
 * single hash. GetCalculatedHashCode finalizes with no extra data, after all content has gone
 * through ComputeBytes.
 */
using System;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class HashProvider : IDisposable
    {
        public HashProvider(HashAlgorithmType hashAlgorithmType)
        {
            mHashAlgorithmType = hashAlgorithmType;
            mHashAlgorithm = CryptoServices.GetHashAlgorithmFromType(mHashAlgorithmType);
        }

        /// <summary>
        /// Same as the public constructor, but also passes the expected content length to the
        /// algorithm factory.
        /// </summary>
        internal HashProvider(HashAlgorithmType hashAlgorithmType, long contentLength)
        {
            mHashAlgorithmType = hashAlgorithmType;
            mHashAlgorithm = CryptoServices.GetHashAlgorithmFromType(mHashAlgorithmType, contentLength);
        }

        public void ComputeBytes(byte[] data, int length)
        {
            mHashAlgorithm.TransformBlock(data, 0, length, null, 0);
        }

        public HashInfo GetHashCode(byte[] data, int length)
        {
            ComputeBytes(data, length);
            // The closing block is empty because ComputeBytes above has already fed the data;
            // passing it again here would hash it twice.
            mHashAlgorithm.TransformFinalBlock(data, 0, 0);
            HashInfo hashInfo = new HashInfo(mHashAlgorithmType, mHashAlgorithm.Hash);
            mHashAlgorithm.Dispose();

            return hashInfo;
        }

        public HashInfo GetCalculatedHashCode()
        {
            // An empty array with length 0 adds nothing, so the result covers only the bytes given
            // earlier to ComputeBytes.
            return GetHashCode(new byte[] { }, 0);
        }

        public void Dispose()
        {
            mHashAlgorithm.Dispose();
        }

        readonly IHashingAlgorithm mHashAlgorithm;
        readonly HashAlgorithmType mHashAlgorithmType;
    }
}
