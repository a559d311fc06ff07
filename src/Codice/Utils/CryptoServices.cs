/*
 * Maps each HashAlgorithmType to a digest length and to a new IHashingAlgorithm, and hashes
 * buffers or streams through that interface: content goes in with TransformBlock, the end with
 * TransformFinalBlock, and Hash is read last. Passwords have two forms. GetCipherPassword encrypts
 * with AES-CBC under the key built in CreateAes and puts a random IV in front; GetClearPassword
 * reverses that, and GetDecryptedPassword uses the prefix to decide whether to decrypt.
 * GetOneWayCipherPassword gives a hex digest that cannot be reversed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Codice.LogWrapper;

namespace Codice.Utils
{
    /// <summary>
    /// Content hashes for every HashAlgorithmType, and the password forms stored in the
    /// configuration files: a reversible cipher (GetCipherPassword / GetClearPassword, with the
    /// "|SoC|" prefix marking a ciphered value where plain ones are also accepted) and a one-way
    /// hash (GetOneWayCipherPassword).
    /// </summary>
    public static class CryptoServices
    {
        /// <summary>
        /// 0 means the type has no algorithm (None, Unknown); GetHashForEmptyContent relies on this
        /// to avoid the exception from GetHashAlgorithmFromType.
        /// </summary>
        public static int GetHashLengthInBytes(HashAlgorithmType type)
        {
            switch (type)
            {
                case HashAlgorithmType.Md5:
                case HashAlgorithmType.Xxhash128:
                    return 16;
                case HashAlgorithmType.Sha1:
                case HashAlgorithmType.GitSha1Oid:
                    return 20;
                case HashAlgorithmType.Sha256:
                    return 32;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// totalSize is the full length of the content; only the git object id needs it, because
        /// it hashes a header holding that length before the content.
        /// </summary>
        public static IHashingAlgorithm GetHashAlgorithmFromType(
            HashAlgorithmType type, long totalSize = -1)
        {
            // Each call builds a new instance that the caller must dispose; instances keep state
            // between blocks, so they cannot be shared.
            switch (type)
            {
                case HashAlgorithmType.Md5:
                    return new CryptoHashingAlgorithm(MD5.Create());
                case HashAlgorithmType.Sha1:
                    return new CryptoHashingAlgorithm(SHA1.Create());
                case HashAlgorithmType.Sha256:
                    return new CryptoHashingAlgorithm(SHA256.Create());
                case HashAlgorithmType.Xxhash128:
                    return new XxHash128HashingAlgorithm();
                case HashAlgorithmType.GitSha1Oid:
                    // The default of -1 reaches this check, so asking for a git id without a size
                    // fails here rather than producing a wrong header.
                    if (totalSize < 0)
                        throw new ArgumentException(
                            "The git object id needs the total size of the content");
                    return new GitBlobHashingAlgorithm(totalSize);
                default:
                    throw new ArgumentException(
                        "There is no hashing algorithm for " + type);
            }
        }

        public static byte[] ComputeHash(HashAlgorithmType type, byte[] buffer)
        {
            return ComputeHash(type, buffer, 0, buffer.Length);
        }

        public static byte[] ComputeHash(
            HashAlgorithmType type, byte[] buffer, int offset, int count)
        {
            // count is passed as the total size because the whole content is this one slice, so a
            // git header states exactly the bytes hashed.
            using (IHashingAlgorithm algorithm = GetHashAlgorithmFromType(type, count))
            {
                algorithm.TransformFinalBlock(buffer, offset, count);
                return algorithm.Hash;
            }
        }

        /// <summary>
        /// Hashes the stream from its current position to the end.
        /// </summary>
        public static byte[] ComputeHash(HashAlgorithmType type, Stream stream)
        {
            // Only the bytes from the current position onward are hashed, so the size is what
            // remains: for example, length 100 at position 40 gives 60. A stream that cannot seek
            // gives -1, which GitSha1Oid rejects with an ArgumentException.
            long totalSize = stream.CanSeek ? stream.Length - stream.Position : -1;

            using (IHashingAlgorithm algorithm = GetHashAlgorithmFromType(type, totalSize))
            {
                byte[] buffer = new byte[STREAM_BUFFER_SIZE];
                int read;

                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    algorithm.TransformBlock(buffer, 0, read, null, 0);

                // The empty final block completes the digest; Hash is not ready until it has been
                // called.
                algorithm.TransformFinalBlock(buffer, 0, 0);
                return algorithm.Hash;
            }
        }

        public static byte[] GetHashForEmptyContent(HashAlgorithmType type)
        {
            // None and Unknown give an empty array instead of throwing.
            if (GetHashLengthInBytes(type) == 0)
                return Array.Empty<byte>();

            return ComputeHash(type, Array.Empty<byte>(), 0, 0);
        }

        public static string GetCipherPassword(string password)
        {
            if (password == null)
                return null;

            using (Aes aes = CreateAes())
            {
                // A new random IV for each call makes the same password encrypt to different text
                // each time.
                aes.GenerateIV();

                byte[] plain = Encoding.UTF8.GetBytes(password);
                byte[] cipher = aes.EncryptCbc(plain, aes.IV);

                // Layout before Base64: the IV, then the ciphertext; GetClearPassword splits them
                // at the same point.
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                Buffer.BlockCopy(cipher, 0, result, aes.IV.Length, cipher.Length);

                return Convert.ToBase64String(result);
            }
        }

        /// <summary>
        /// Null when the value is not one that GetCipherPassword wrote.
        /// </summary>
        public static string GetClearPassword(string cipheredPassword)
        {
            // Null and empty values come back unchanged, so an unset setting stays unset.
            if (string.IsNullOrEmpty(cipheredPassword))
                return cipheredPassword;

            try
            {
                byte[] data = Convert.FromBase64String(cipheredPassword);

                using (Aes aes = CreateAes())
                {
                    // The block size is 128 bits, so the IV takes the first 16 bytes.
                    int ivLength = aes.BlockSize / 8;

                    // With 16 bytes or fewer there is no ciphertext after the IV.
                    if (data.Length <= ivLength)
                        return null;

                    byte[] iv = new byte[ivLength];
                    Buffer.BlockCopy(data, 0, iv, 0, ivLength);

                    // Bad Base64, a wrong key or broken padding throws, and the catch turns every
                    // such failure into null.
                    byte[] plain = aes.DecryptCbc(
                        new ReadOnlySpan<byte>(data, ivLength, data.Length - ivLength), iv);

                    return Encoding.UTF8.GetString(plain);
                }
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("The value is not a ciphered password: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A value with the "|SoC|" prefix is ciphered and comes back clear; any other value is
        /// plain already and comes back as it is.
        /// </summary>
        public static string GetDecryptedPassword(string password)
        {
            // The prefix test is ordinal and case-sensitive, so a value without the exact prefix
            // is treated as plain text.
            if (string.IsNullOrEmpty(password) ||
                !password.StartsWith(CIPHERED_PREFIX, StringComparison.Ordinal))
                return password;

            // Only the text after the prefix is decrypted; a bare prefix gives an empty string,
            // and a payload that does not decrypt gives null.
            return GetClearPassword(password.Substring(CIPHERED_PREFIX.Length));
        }

        /// <summary>
        /// Hex digest of the password: SHA-256 when the server must be FIPS compliant, MD5
        /// otherwise.
        /// </summary>
        public static string GetOneWayCipherPassword(string password, bool bFipsCompliant)
        {
            // Null is hashed as an empty string, so null and "" give the same digest.
            if (password == null)
                password = string.Empty;

            byte[] data = Encoding.UTF8.GetBytes(password);
            // MD5 gives 16 bytes, which is 32 hex characters, and SHA-256 gives 32 bytes, which is
            // 64.
            byte[] hash = bFipsCompliant ? SHA256.HashData(data) : MD5.HashData(data);

            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        static Aes CreateAes()
        {
            Aes aes = Aes.Create();
            // The key is the SHA-256 of a constant, so it is 32 bytes (AES-256) and is the same in
            // every process, which lets one process read values another wrote.
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(CIPHER_KEY_SEED));
            return aes;
        }

        /// <summary>
        /// Adapts a .NET HashAlgorithm to IHashingAlgorithm; every call goes straight through, and
        /// disposing the adapter disposes the algorithm.
        /// </summary>
        class CryptoHashingAlgorithm : IHashingAlgorithm
        {
            internal CryptoHashingAlgorithm(HashAlgorithm algorithm)
            {
                mAlgorithm = algorithm;
            }

            public byte[] Hash { get { return mAlgorithm.Hash; } }

            public int TransformBlock(
                byte[] inputBuffer, int inputOffset, int inputCount,
                byte[] outputBuffer, int outputOffset)
            {
                return mAlgorithm.TransformBlock(
                    inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
            }

            public byte[] TransformFinalBlock(
                byte[] inputBuffer, int inputOffset, int inputCount)
            {
                return mAlgorithm.TransformFinalBlock(inputBuffer, inputOffset, inputCount);
            }

            public void Dispose()
            {
                mAlgorithm.Dispose();
            }

            readonly HashAlgorithm mAlgorithm;
        }

        /// <summary>
        /// The git object id of a blob: SHA-1 of "blob &lt;size&gt;\0" followed by the content.
        /// </summary>
        class GitBlobHashingAlgorithm : CryptoHashingAlgorithm
        {
            internal GitBlobHashingAlgorithm(long totalSize)
                : base(SHA1.Create())
            {
                byte[] header = Encoding.ASCII.GetBytes("blob " + totalSize + "\0");
                // The header goes in before any content. For totalSize 5 it is "blob 5" plus a
                // zero byte, 7 bytes in all. The id matches git's only if exactly totalSize
                // content bytes follow.
                TransformBlock(header, 0, header.Length, null, 0);
            }
        }

        /// <summary>
        /// Hash stays null until TransformFinalBlock has run.
        /// </summary>
        class XxHash128HashingAlgorithm : IHashingAlgorithm
        {
            public byte[] Hash { get { return mHash; } }

            public int TransformBlock(
                byte[] inputBuffer, int inputOffset, int inputCount,
                byte[] outputBuffer, int outputOffset)
            {
                mAlgorithm.Append(new ReadOnlySpan<byte>(inputBuffer, inputOffset, inputCount));

                // As with HashAlgorithm, the input is copied to a separate output buffer when one
                // is given.
                if (outputBuffer != null && outputBuffer != inputBuffer)
                    Buffer.BlockCopy(inputBuffer, inputOffset, outputBuffer, outputOffset, inputCount);

                return inputCount;
            }

            public byte[] TransformFinalBlock(
                byte[] inputBuffer, int inputOffset, int inputCount)
            {
                mAlgorithm.Append(new ReadOnlySpan<byte>(inputBuffer, inputOffset, inputCount));
                mHash = mAlgorithm.GetCurrentHash();

                // Returns a copy of the final input, as HashAlgorithm.TransformFinalBlock does;
                // the digest itself is in Hash.
                byte[] result = new byte[inputCount];
                Buffer.BlockCopy(inputBuffer, inputOffset, result, 0, inputCount);
                return result;
            }

            public void Dispose()
            {
            }

            readonly System.IO.Hashing.XxHash128 mAlgorithm = new System.IO.Hashing.XxHash128();
            byte[] mHash;
        }

        /// <summary>
        /// Streams are read in blocks of 64 KB.
        /// </summary>
        const int STREAM_BUFFER_SIZE = 64 * 1024;
        const string CIPHERED_PREFIX = "|SoC|";
        const string CIPHER_KEY_SEED = "Codice.Utils.CryptoServices configuration passwords";

        static readonly ILog mLog = LogManager.GetLogger("CryptoServices");
    }
}
