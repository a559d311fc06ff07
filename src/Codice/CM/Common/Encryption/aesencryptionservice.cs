/*
 * Encrypts and decrypts byte buffers with AES in CBC mode, with the key derived from a password
 * through Rfc2898DeriveBytes. Each encrypted blob is laid out as a 16-byte salt, a 16-byte IV and
 * then the ciphertext. For encryption, an instance creates one random salt and one derived key and
 * reuses them, while every call generates a fresh IV. Decryption reads the salt and IV back from
 * the blob and derives the matching key, keeping the last ten salt/key pairs so that repeated
 * salts skip the costly derivation. Working buffers come from the shared FlexibleBufferPool and
 * are handed back in finally blocks.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Codice.CM.Common.Serialization;
using Codice.Utils.Buffers;
using RijndaelManaged = System.Security.Cryptography.RijndaelManaged;

namespace Codice.CM.Common.Encryption
{
    public class AesEncryptionService : IDataEncryptor, IDataDecryptor
    {
        /// <summary>
        /// Sizes the buffer for the plaintext plus 48 bytes of salt, IV and padding room, so the
        /// caller doesn't need to know the layout.
        /// </summary>
        public byte[] GetEncryptionBuffer(int dataSize)
        {
            return FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(CalculateEncryptedSize(dataSize));
        }

        public void ReleaseEncryptionBuffer(byte[] buffer)
        {
            FlexibleBufferPool.Shared.ReturnBuffer(buffer);
        }

        public AesEncryptionService(
            string password,
            EnumCompressionType encryption)
        {
            mPassword = password;
            mEncryptionType = encryption;
        }

        public byte[] GetDecryptionBuffer(int size)
        {
            return FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(size);
        }

        public void ReleaseDecryptionBuffer(byte[] buffer)
        {
            FlexibleBufferPool.Shared.ReturnBuffer(buffer);
        }

        public EnumCompressionType EncryptionType { get { return mEncryptionType; } }

        public object PasswordForTestingOnly { get { return mPassword; } }

        /// <summary>
        /// With PKCS7 padding, the RijndaelManaged default, ciphertext grows by 1 to 16 bytes. The
        /// 48 bytes therefore cover 16 of salt, 16 of IV and one padding block. For example, 100
        /// data bytes give 112 of ciphertext and a 144-byte blob, within the 148 reserved.
        /// </summary>
        public static int CalculateEncryptedSize(int dataSize)
        {
            return AES_METADATA_BUFFER_SIZE + dataSize;
        }

        /// <summary>
        /// Writes a length-prefixed blob: an Int32 byte count, then salt, IV and ciphertext. A
        /// reader must take the count first and pass it as size to the stream Decrypt.
        /// </summary>
        public void Encrypt(byte[] data, int size, PlasticBinaryWriter writer)
        {
            byte[] encryptedBuffer = GetEncryptionBuffer(size);

            try
            {
                // size is reused to hold the real encrypted length, which is what gets written,
                // not the larger buffer length.
                size = Encrypt(data, size, encryptedBuffer);
                writer.WriteInt32(size);
                writer.WriteBytes(encryptedBuffer, 0, size);
            }
            finally
            {
                ReleaseEncryptionBuffer(encryptedBuffer);
            }
        }

        /// <summary>
        /// A new algorithm object and IV are created per call, but the key comes from the
        /// per-instance cache, so every blob from one instance carries the same salt. Returns the
        /// number of bytes written into encryptedDataBuffer.
        /// </summary>
        public int Encrypt(
            byte[] data,
            int dataSize,
            byte[] encryptedDataBuffer)
        {
            using (SymmetricAlgorithm aes = BuildAesAlgorithm(mEncryptionType))
            {
                aes.Key = GetEncryptionKey();
                aes.GenerateIV();

                return Encrypt(aes, data, dataSize, encryptedDataBuffer);
            }
        }

        /// <summary>
        /// Reads exactly size bytes before decrypting, because Read may return fewer bytes than
        /// asked. A zero-byte read means the stream ended early, and EndOfStreamException is thrown
        /// instead of decrypting a truncated blob.
        /// </summary>
        public int Decrypt(
            BinaryReader reader,
            int size,
            EnumCompressionType encryption,
            byte[] decryptedDataBuffer)
        {
            byte[] data = GetDecryptionBuffer(size);
            try
            {
                int read = 0;
                while (read < size)
                {
                    int count = reader.Read(data, read, size - read);
                    if (count == 0)
                        throw new EndOfStreamException();
                    read += count;
                }
                return Decrypt(data, size, encryption, decryptedDataBuffer);
            }
            finally
            {
                ReleaseDecryptionBuffer(data);
            }
        }

        /// <summary>
        /// Expects data to start with the salt and IV that the private Encrypt writes. The
        /// encryption argument must match the one used when encrypting, since it sets the key size.
        /// For example, a 144-byte blob leaves 112 bytes of ciphertext. Returns the plaintext
        /// length written into decryptedDataBuffer.
        /// </summary>
        public int Decrypt(
            byte[] data,
            int size,
            EnumCompressionType encryption,
            byte[] decryptedDataBuffer)
        {
            int dataSize = size - SALT_SIZE - IV_SIZE;
            int inputOffset = 0;

            byte[] salt = new byte[SALT_SIZE];
            Buffer.BlockCopy(data, inputOffset, salt, 0, salt.Length);
            inputOffset += salt.Length;

            byte[] iv = new byte[IV_SIZE];
            Buffer.BlockCopy(data, inputOffset, iv, 0, iv.Length);
            inputOffset += iv.Length;

            using (SymmetricAlgorithm aes = BuildAesAlgorithm(encryption))
            {
                // KeySize was set by BuildAesAlgorithm from the encryption type, so the derived
                // key length matches it, for example 32 bytes for Aes256.
                aes.Key = GetDecryptionKey(aes.KeySize, salt);
                aes.IV = iv;

                using (ICryptoTransform transform = aes.CreateDecryptor())
                {
                    // Passing true makes a failed final block surface as the wrong-password
                    // message instead of a raw CryptographicException.
                    return WriteTransform(transform, data, inputOffset, dataSize, decryptedDataBuffer, 0, true);
                }
            }
        }

        /// <summary>
        /// Looks up by salt contents, so blobs from one sender, which share a salt, derive the key
        /// only once while it stays among the last ten added.
        /// </summary>
        byte[] GetDecryptionKey(int keySize, byte[] salt)
        {
            byte[] result = mDecryptionKeyCache.FindKey(salt);

            if (result != null)
                return result;

            result = GenerateKey(keySize, salt);
            mDecryptionKeyCache.AddKey(salt, result);

            return result;
        }

        /// <summary>
        /// Rijndael with a 128-bit block is AES. Key size is set last and throws
        /// NotSupportedException for non-AES types.
        /// </summary>
        SymmetricAlgorithm BuildAesAlgorithm(EnumCompressionType encryptionType)
        {
            SymmetricAlgorithm result = new RijndaelManaged();
            result.BlockSize = BLOCK_SIZE;
            result.Mode = CipherMode.CBC;
            result.KeySize = GetKeySize(encryptionType);
            return result;
        }

        /// <summary>
        /// Pushes all whole blocks through TransformBlock, in one call when the transform allows
        /// it, and then passes the leftover bytes to TransformFinalBlock, which applies padding or
        /// strips it. Outputs are appended at outputOffset plus the running total, which is
        /// returned. For example, 112 input bytes with 16-byte blocks go as seven blocks in one
        /// call, then a zero-length final block.
        /// </summary>
        static int WriteTransform(
            ICryptoTransform transform,
            byte[] input,
            int inputOffset,
            int inputSize,
            byte[] output,
            int outputOffset,
            bool decrypting)
        {
            int lenResult = 0;
            int inputIndex = 0;

            while (inputIndex < inputSize)
            {
                int lenLeft = inputSize - inputIndex;

                // A partial block can't go through TransformBlock, so it is left for the
                // final-block call.
                if (lenLeft < transform.InputBlockSize)
                    break;

                if (transform.CanTransformMultipleBlocks)
                {
                    int numberOfBlocks = lenLeft / transform.InputBlockSize;
                    int inputSizeForBlocks = numberOfBlocks * transform.InputBlockSize;

                    lenResult += transform.TransformBlock(
                        input,
                        inputOffset + inputIndex,
                        inputSizeForBlocks,
                        output,
                        outputOffset + lenResult);

                    inputIndex += inputSizeForBlocks;
                }
                else
                {
                    lenResult += transform.TransformBlock(
                        input,
                        inputOffset + inputIndex,
                        transform.InputBlockSize,
                        output,
                        outputOffset + lenResult);

                    inputIndex += transform.InputBlockSize;
                }
            }

            // Wrapped in try because a bad key or corrupt data usually shows up here as invalid
            // padding during decryption.
            try
            {
                byte[] finalBlock = transform.TransformFinalBlock(
                    input,
                    inputOffset + inputIndex,
                    inputSize - inputIndex);

                lenResult += WriteData(finalBlock, output, outputOffset + lenResult);
            }
            catch (CryptographicException ex)
            {
                // Encryption errors propagate unchanged; only decryption errors are rewrapped with
                // the password hint.
                if (!decrypting)
                    throw;

                throw new Exception(ENCRYPTION_EXCEPTION_MESSAGE, ex);
            }

            return lenResult;
        }

        static int WriteData(byte[] source, byte[] dest, int destOffset)
        {
            Buffer.BlockCopy(source, 0, dest, destOffset, source.Length);
            return source.Length;
        }

        /// <summary>
        /// Created once per instance under mSyncLock with non-zero random bytes, so every later
        /// encryption reuses the same salt and therefore the same derived key.
        /// </summary>
        byte[] GetEncryptionSalt()
        {
            lock (mSyncLock)
            {
                if (mEncryptionSalt == null)
                {
                    RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
                    mEncryptionSalt = new byte[SALT_SIZE];
                    rng.GetNonZeroBytes(mEncryptionSalt);
                }

                return mEncryptionSalt;
            }
        }

        /// <summary>
        /// Converts the type to a key length in bits: Aes128 gives 128, Aes192 gives 192 and Aes256
        /// gives 256. Any other value throws NotSupportedException.
        /// </summary>
        int GetKeySize(EnumCompressionType encryptionType)
        {
            switch (encryptionType)
            {
                case EnumCompressionType.Aes128:
                    return BLOCK_SIZE;
                case EnumCompressionType.Aes192:
                    return BLOCK_SIZE + 64;
                case EnumCompressionType.Aes256:
                    return BLOCK_SIZE + BLOCK_SIZE;
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Derived lazily under mSyncLock from the password and the instance salt, so the costly
        /// derivation happens only once per instance.
        /// </summary>
        byte[] GetEncryptionKey()
        {
            lock (mSyncLock)
            {
                if (mEncrytionKey == null)
                    mEncrytionKey = GenerateKey(GetKeySize(mEncryptionType), GetEncryptionSalt());

                return mEncrytionKey;
            }
        }

        /// <summary>
        /// PBKDF2 over the password and salt at the library's default iteration count. Bits are
        /// converted to bytes, for example 256 / 8 = 32.
        /// </summary>
        byte[] GenerateKey(int keySize, byte[] salt)
        {
            Rfc2898DeriveBytes derivedBytes = new Rfc2898DeriveBytes(mPassword, salt);
            return derivedBytes.GetBytes(keySize / 8);
        }

        /// <summary>
        /// Public so that callers can recognise or show the same text that WriteTransform wraps
        /// decryption failures in.
        /// </summary>
        public const string ENCRYPTION_EXCEPTION_MESSAGE =
            "Data cannot be decrypted, please ensure your encryption key password is correct.";

        const int SALT_SIZE = 16;
        const int BLOCK_SIZE = 128;
        const int IV_SIZE = 16;
        /// <summary>
        /// Equals SALT_SIZE plus IV_SIZE plus one 16-byte padding block.
        /// </summary>
        const int AES_METADATA_BUFFER_SIZE = 48;

        readonly string mPassword;

        readonly EnumCompressionType mEncryptionType;

        /// <summary>
        /// Both are null until the first encryption, then fixed for the instance's lifetime. Only
        /// GetEncryptionSalt and GetEncryptionKey touch them, under mSyncLock.
        /// </summary>
        byte[] mEncryptionSalt;
        byte[] mEncrytionKey;

        /// <summary>
        /// Shared by all decryptions on this instance, whatever salt the incoming blobs carry.
        /// </summary>
        readonly DecryptionKeyCache mDecryptionKeyCache = new DecryptionKeyCache();

        object mSyncLock = new object();

        /// <summary>
        /// Ring buffer of ten salt/key pairs. mCurrent counts additions starting at -1, and entry n
        /// is stored in slot n % 10, so the oldest entry is overwritten once ten exist.
        /// </summary>
        class DecryptionKeyCache
        {
            internal byte[] FindKey(byte[] salt)
            {
                lock (mSyncLock)
                {
                    if (mCache == null)
                    {
                        mCache = new KeyInfo[CACHE_SIZE];
                        return null;
                    }

                    // Nothing has been added yet, so there is nothing to search.
                    if (mCurrent == CURRENT_UNINITIALIZED)
                        return null;

                    // Walks from the newest entry backwards. For example, with mCurrent 2 it
                    // checks slots 2, 1 and 0, then i = 3 gives -1 and the loop stops before
                    // reaching unfilled slots. With mCurrent 12 it checks slots 2, 1, 0, 9, 8 and
                    // so on down to 3.
                    for (int i = 0; i < CACHE_SIZE; i++)
                    {
                        int index = (mCurrent - i) % CACHE_SIZE;

                        if (index < 0)
                            break;

                        KeyInfo item = mCache[index];
                        if (IsSameSalt(item.Salt, salt))
                            return item.Key;
                    }

                    return null;
                }
            }

            internal void AddKey(byte[] salt, byte[] key)
            {
                lock (mSyncLock)
                {
                    KeyInfo newKeyInfo = new KeyInfo();
                    newKeyInfo.Salt = salt;
                    newKeyInfo.Key = key;

                    if (mCache == null)
                        mCache = new KeyInfo[CACHE_SIZE];

                    // Pre-increment makes the first entry land in slot 0.
                    mCache[++mCurrent % CACHE_SIZE] = newKeyInfo;
                }
            }

            /// <summary>
            /// Compares contents byte by byte, because each decryption builds a new salt array and
            /// reference equality would never match.
            /// </summary>
            bool IsSameSalt(byte[] salt1, byte[] salt2)
            {
                if (salt1.Length != salt2.Length)
                    return false;

                for (int i = 0; i < salt1.Length; i++)
                {
                    if (salt1[i] != salt2[i])
                        return false;
                }

                return true;
            }

            class KeyInfo
            {
                internal byte[] Salt;
                internal byte[] Key;
            }

            const int CACHE_SIZE = 10;
            const int CURRENT_UNINITIALIZED = -1;

            int mCurrent = CURRENT_UNINITIALIZED;

            KeyInfo[] mCache = new KeyInfo[CACHE_SIZE];

            object mSyncLock = new object();
        }

        /// <summary>
        /// Writes salt, then IV, then ciphertext, in the exact order Decrypt reads them back. The
        /// return value is 32 plus the ciphertext length.
        /// </summary>
        int Encrypt(
            SymmetricAlgorithm aes,
            byte[] data,
            int dataSize,
            byte[] encryptedDataBuffer)
        {
            int resultLen = 0;
            byte[] salt = GetEncryptionSalt();
            resultLen += WriteData(salt, encryptedDataBuffer, resultLen);
            resultLen += WriteData(aes.IV, encryptedDataBuffer, resultLen);

            using (ICryptoTransform transform = aes.CreateEncryptor())
            {
                resultLen += WriteTransform(
                    transform,
                    data,
                    0,
                    dataSize,
                    encryptedDataBuffer,
                    resultLen,
                    false);
            }

            return resultLen;
        }
    }
}
