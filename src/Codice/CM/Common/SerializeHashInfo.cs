/*
 * Writes and reads a HashInfo in one of two wire formats, chosen by the UseBinary flag in Options.
 * The binary form is an algorithm byte, a length byte and the raw hash bytes. The string form is a
 * Base64 string with no algorithm, so the reader infers MD5 or SHA-1 from the decoded length.
 * Writers check the algorithm against the flags and the hash length against the algorithm before
 * writing anything, and readers check the length again after reading. Serialize and Deserialize
 * must get the same UseBinary setting, since neither format records which one was used.
 */
using Codice.CM.Common.Serialization;
using Codice.Utils;
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Codice.CM.Common
{
    public static class SerializeHashInfo
    {
        public static void Serialize(
            HashInfo hashInfo,
            Options options,
            PlasticBinaryWriter writer)
        {
            // Only UseBinary picks the format; the two Fail flags are consulted only on the binary
            // path, because the string path always limits itself to legacy algorithms.
            if (options.HasFlag(Options.UseBinary))
            {
                SerializeAsBinary(hashInfo, options, writer);
                return;
            }

            SerializeAsString(hashInfo, writer);
        }

        public static HashInfo Deserialize(
            Options options,
            PlasticBinaryReader reader)
        {
            if (!options.HasFlag(Options.UseBinary))
            {
                return DeserializeFromString(reader);
            }

            return DeserializeFromBinary(reader);
        }

        private static void SerializeAsBinary(
            HashInfo hashInfo,
            Options options,
            PlasticBinaryWriter writer)
        {
            // With this flag set, only Md5, Sha1 or the zero value pass; any other algorithm
            // throws before a byte is written.
            if (options.HasFlag(Options.FailIfXxHash128OrNewer))
            {
                CheckLegacyHashAlgorithm(hashInfo.HashAlgorithm);
            }

            const int sha256SupportedCheckValue = 3;

            // Under this flag an algorithm byte above 3 is rejected, e.g. 4 throws while 3 is
            // written.
            if (options.HasFlag(Options.FailIfSha256OrNewer) &&
                ((byte)hashInfo.HashAlgorithm > sha256SupportedCheckValue))
            {
                throw new InvalidOperationException(
                    string.Format("Unsupported hash algorithm type: {0}",
                    hashInfo.HashAlgorithm));
            }

            // All checks run before the first write, so a bad hash never leaves a partial
            // algorithm-and-length record on the stream.
            CheckHashLengthToSerialize(hashInfo);

            writer.WriteByte((byte)hashInfo.HashAlgorithm);
            // The length fits in one byte, and the reader takes 0 to mean an empty hash and reads
            // no hash bytes.
            writer.WriteByte((byte)hashInfo.Hash.Length);
            writer.WriteBytes(hashInfo.Hash);
        }

        private static void SerializeAsString(
            HashInfo hashInfo,
            PlasticBinaryWriter writer)
        {
            // The string form stores no algorithm, so only types a reader can tell apart by length
            // are allowed.
            CheckLegacyHashAlgorithm(hashInfo.HashAlgorithm);

            CheckHashLengthToSerialize(hashInfo);

            // An empty hash becomes an empty string, which DeserializeFromString turns back into
            // an empty hash.
            string bufferStr = hashInfo.IsEmpty ?
                string.Empty :
                Convert.ToBase64String(hashInfo.Hash, Base64FormattingOptions.None);

            writer.WriteString(bufferStr);
        }

        private static HashInfo DeserializeFromBinary(
            PlasticBinaryReader reader)
        {
            byte algorithmByte = reader.ReadByte();

            HashAlgorithmType hashAlgorithm = (HashAlgorithmType)algorithmByte;
            const int maxAlg = 5;

            // Values above 5 throw CmException, and this happens before the length byte is
            // consumed.
            if ((byte)hashAlgorithm > maxAlg)
            {
                throw new CmException("UNKNOWN_HASH_ALGORITHM_TYPE", algorithmByte);
            }

            byte length_byte = reader.ReadByte();

            // A zero length returns an empty hash with the stored algorithm and skips
            // CheckHashLength, which would reject it.
            if (length_byte == 0)
            {
                return new HashInfo(hashAlgorithm, Array.Empty<byte>());
            }

            CheckHashLength(hashAlgorithm, length_byte);

            byte[] buffer = reader.ReadBytes(length_byte);

            return new HashInfo(hashAlgorithm, buffer);
        }

        private static HashInfo DeserializeFromString(
            PlasticBinaryReader reader)
        {
            string hashString = reader.ReadString();

            if (string.IsNullOrEmpty(hashString))
            {
                // An empty string carries no algorithm, so the FIPS policy picks one: Sha1 when
                // only FIPS algorithms are allowed, otherwise Md5.
                return new HashInfo(
                    CryptoConfig.AllowOnlyFipsAlgorithms ?
                    HashAlgorithmType.Sha1 :
                    HashAlgorithmType.Md5,
                    Array.Empty<byte>());
            }

            byte[] hash = Convert.FromBase64String(hashString);

            // Example: 16 decoded bytes give Md5 and 20 give Sha1; any other length is also
            // labelled Sha1 and must then match the Sha1 length below or throw.
            HashAlgorithmType hashType = hash.Length == 16 ?
                HashAlgorithmType.Md5 : HashAlgorithmType.Sha1;

            CheckHashLength(hashType, hash.Length);

            return new HashInfo(hashType, hash);
        }

        /// <summary>
        /// Read-side check: throws CmException unless the length equals what CryptoServices reports
        /// for the type.
        /// </summary>
        static void CheckHashLength(
            HashAlgorithmType hashType,
            int hashLength)
        {
            if (hashLength == CryptoServices.GetHashLengthInBytes(hashType))
            {
                return;
            }

            throw new CmException("INVALID_HASH_LENGTH", hashLength, hashType);
        }

        /// <summary>
        /// Write-side counterpart that throws InvalidOperationException instead; an empty hash
        /// passes whatever its algorithm.
        /// </summary>
        static void CheckHashLengthToSerialize(HashInfo hashInfo)
        {
            if (hashInfo.IsEmpty)
            {
                return;
            }

            if (hashInfo.Hash.Length ==
                CryptoServices.GetHashLengthInBytes(hashInfo.HashAlgorithm))
            {
                return;
            }

            throw new InvalidOperationException(
                $"Invalid hash length {hashInfo.Hash.Length} " +
                $"for hash algorithm type: {hashInfo.HashAlgorithm}");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static void CheckLegacyHashAlgorithm(HashAlgorithmType hashAlgorithmType)
        {
            // The zero value is accepted along with Md5 and Sha1.
            if (hashAlgorithmType == HashAlgorithmType.Md5 ||
                hashAlgorithmType == HashAlgorithmType.Sha1 ||
                (byte)hashAlgorithmType == 0)
            {
                return;
            }

            throw new InvalidOperationException(
                $"Unsupported hash algorithm type: {hashAlgorithmType}");
        }

        /// <summary>
        /// The aliases below share values with the base flags, so HasFlag treats them the same;
        /// Sha1Hash equals 3, meaning binary output plus the legacy-only check.
        /// </summary>
        [Flags]
        public enum Options
        {
            None = 0,
            UseBinary = 1,
            FailIfXxHash128OrNewer = 2,
            FailIfSha256OrNewer = 4,
            // Names the protocol messages use for the same formats.
            NONE = None,
            StringHash = None,
            BinaryHash = UseBinary,
            BYTE_LENGTH_COLLECTION = UseBinary,
            // The replication package writer's name for the binary record its reader expects.
            DoNotClone = UseBinary,
            Sha1Hash = UseBinary | FailIfXxHash128OrNewer
        }
    }
}
