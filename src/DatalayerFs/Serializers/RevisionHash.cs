using System;

using Codice.CM.Server;
using Codice.Utils;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// The hash field of a revision row: its length for an algorithm, and its text form.
    /// </summary>
    internal static class RevisionHash
    {
        internal static HashAlgorithmType GetHashAlgorithm()
        {
            return ServerConf.Get().GetDefaultHashingAlgorithm();
        }

        internal static int GetByteHashSize(HashAlgorithmType hashAlgorithm)
        {
            return CryptoServices.GetHashLengthInBytes(hashAlgorithm);
        }

        /// <summary>
        /// Lowercase hex of the first GetByteHashSize(hashAlgorithm) bytes; an unknown algorithm
        /// gives an empty string.
        /// </summary>
        internal static unsafe string GetHashFromPByte(byte* hash, HashAlgorithmType hashAlgorithm)
        {
            return Convert.ToHexString(
                new ReadOnlySpan<byte>(hash, GetByteHashSize(hashAlgorithm))).ToLowerInvariant();
        }
    }
}
