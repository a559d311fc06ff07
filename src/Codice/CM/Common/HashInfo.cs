/*
 * Pairs a hash value with the algorithm that produced it, as a read-only struct. Two values are
 * equal only when the algorithm matches and the bytes match. The hash code is derived from the
 * bytes alone.
 */
using System;

using Codice.Utils;

namespace Codice.CM.Common
{
    public readonly struct HashInfo : IEquatable<HashInfo>
    {
        public static readonly HashInfo Empty = new(
            HashAlgorithmType.Unknown, Array.Empty<byte>());
        
        public readonly HashAlgorithmType HashAlgorithm;

        readonly byte[] mHash;

        public ReadOnlySpan<byte> Hash
        {
            get { return new ReadOnlySpan<byte>(mHash); }
        }

        public bool IsEmpty
        {
            get { return mHash == null || mHash.Length == 0; }
        }

        public HashInfo(
            HashAlgorithmType hashAlgorithmType,
            byte[] hash)
        {
            HashAlgorithm = hashAlgorithmType;
            // A null hash is stored as an empty array, so only default(HashInfo) can hold a null
            // field, which IsEmpty and the span wrapper both treat as empty.
            mHash = hash ?? Array.Empty<byte>();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is HashInfo))
                return false;

            return Equals((HashInfo)obj);
        }

        public bool Equals(HashInfo other)
        {
            // GetHashCode ignores the algorithm, so equal bytes under different algorithms share a
            // hash code but still compare unequal here.
            if (other.HashAlgorithm != HashAlgorithm)
                return false;

            // Same array reference is a fast path; otherwise distinct arrays with identical bytes
            // still compare equal.
            return
                other.mHash == mHash ||
                Hash.SequenceEqual<byte>(other.Hash);
        }

        public override int GetHashCode()
        {
            ReadOnlySpan<byte> data = Hash;

            // FNV-1a
            int hash = unchecked((int)2166136261);

            int i = 0;
            // Bytes are mixed four at a time in little-endian order, so a 20-byte hash takes five
            // rounds and leaves no tail.
            while (i + 4 <= data.Length)
            {
                int block = data[i]
                    | (data[i + 1] << 8)
                    | (data[i + 2] << 16)
                    | (data[i + 3] << 24);

                hash ^= block;
                hash = unchecked(hash * 16777619);

                i += 4;
            }

            // Tail is the length mod 4. For 7 bytes, one block covers bytes 0 to 3, then i is 4
            // and the default case mixes bytes 4 to 6.
            int tail = data.Length & 3;
            if (tail > 0)
            {
                switch (tail)
                {
                    case 1:
                        hash ^= data[i];
                        hash = unchecked(hash * 16777619);
                        break;

                    case 2:
                        hash ^= data[i] | (data[i + 1] << 8);
                        hash = unchecked(hash * 16777619);
                        break;

                    default:
                        hash ^= data[i]
                            | (data[i + 1] << 8)
                            | (data[i + 2] << 16);
                        hash = unchecked(hash * 16777619);
                        break;
                }
            }

            return hash;
        }
    }
}
