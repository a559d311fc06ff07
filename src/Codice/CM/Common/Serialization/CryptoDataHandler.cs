/*
 * Re-encodes file data between the packet writer or reader and an optional decryptor and
 * encryptor. Data that is stored encrypted is first decrypted. It is then encrypted again when an
 * encryptor is set, or passed on plain when none is. The compression short carries encryption
 * bits, and GetCompression rewrites them to describe what is actually written. Temporary buffers
 * come from the decryptor when there is one and otherwise from the encryptor, and
 * ReleaseCryptoBuffer makes the same choice so each buffer goes back where it came from.
 * DataPacket.SetCryptoInfo only creates this class when at least one of the two is non-null.
 */
using System;
using System.IO;

namespace Codice.CM.Common.Serialization
{
    internal class CryptoDataHandler
    {
        internal CryptoDataHandler(
            IDataDecryptor decryptor, IDataEncryptor encryptor)
        {
            mDecryptor = decryptor;
            mEncryptor = encryptor;
        }

        internal static bool IsEncrypted(short compression)
        {
            return (compression & SHORT_ENCRYPTION_MASK) != 0;
        }

        /// <summary>
        /// With a decryptor, the Aes flag bits are cleared from the value. With an encryptor, its
        /// EncryptionType is OR-ed in. With both, the old encryption is replaced by the
        /// encryptor's.
        /// </summary>
        internal short GetCompression(short compression)
        {
            EnumCompressionType result = (EnumCompressionType)compression;

            if (mDecryptor != null)
                result = RemoveEncryption(result);

            if (mEncryptor != null)
                result |= mEncryptor.EncryptionType;

            return (short)result;
        }

        /// <summary>
        /// Writes one chunk for DataPacketWriter. Input whose compression has no encryption bits
        /// goes straight to WriteEncryptedData. Encrypted input is first decrypted into a temporary
        /// buffer, which needs a decryptor; without one DecryptData throws CANNOT_DECRYPT_DATA with
        /// objId.
        /// </summary>
        internal void WriteCypheredData(
            long objId,
            byte[] data,
            int dataLen,
            short compression,
            PlasticBinaryWriter writer)
        {
            if (!IsEncrypted(compression))
            {
                WriteEncryptedData(
                    data, dataLen, writer);
                return;
            }

            byte[] decryptedDataBuffer = GetCryptoBuffer(dataLen);
            try
            {
                int uncipheredLen = DecryptData(
                    objId, compression, data, dataLen, decryptedDataBuffer);

                WriteEncryptedData(
                    decryptedDataBuffer, uncipheredLen, writer);
            }
            finally
            {
                ReleaseCryptoBuffer(decryptedDataBuffer);
            }
        }

        /// <summary>
        /// Reads size bytes from reader, decrypting them when result.compression has encryption
        /// bits, then re-encrypts when an encryptor exists and copies them into result.Data.
        /// Returns the byte count left after these steps, and always releases the temporary buffer.
        /// </summary>
        internal int ReadCypheredData(
            ref PacketFileReader.FileData result,
            BinaryReader reader,
            int size,
            bool bAllocateBuffer)
        {
            byte[] decryptedDataBuffer = GetCryptoBuffer(size);
            try
            {
                size = ReadDecryptedData(
                    result.objId, result.compression, reader, size,
                    decryptedDataBuffer);

                return WriteEncryptedData(
                    decryptedDataBuffer, size, bAllocateBuffer, ref result);
            }
            finally
            {
                ReleaseCryptoBuffer(decryptedDataBuffer);
            }
        }

        int DecryptData(
            long objId,
            short compression,
            byte[] data,
            int dataLen,
            byte[] decryptedDataBuffer)
        {
            if (mDecryptor == null)
                throw new CmException(
                    "CANNOT_DECRYPT_DATA", objId);

            EnumCompressionType encryptionType =
                GetEncryption(compression);

            int result = mDecryptor.Decrypt(
                data, dataLen, encryptionType, decryptedDataBuffer);
            return result;
        }

        /// <summary>
        /// Writer overload: with an encryptor, the encryptor is given the chunk and the writer to
        /// emit it. Otherwise an Int32 length is written and then the bytes.
        /// </summary>
        void WriteEncryptedData(
            byte[] data, int size, PlasticBinaryWriter writer)
        {
            if (mEncryptor != null)
            {
                mEncryptor.Encrypt(data, size, writer);
                return;
            }

            writer.WriteInt32(size);
            writer.WriteBytes(data, 0, size);
        }

        /// <summary>
        /// Reader overload: encrypts into a buffer taken from the encryptor, copies it into result,
        /// and always returns that buffer in finally.
        /// </summary>
        int WriteEncryptedData(
            byte[] data, int size, bool bAllocateBuffer, ref PacketFileReader.FileData result)
        {
            if (mEncryptor == null)
                return WriteData(data, size, bAllocateBuffer, ref result);

            byte[] encryptionBuffer = mEncryptor.GetEncryptionBuffer(size);
            try
            {
                size = mEncryptor.Encrypt(data, size, encryptionBuffer);

                return WriteData(encryptionBuffer, size, bAllocateBuffer, ref result);
            }
            finally
            {
                mEncryptor.ReleaseEncryptionBuffer(encryptionBuffer);
            }
        }

        /// <summary>
        /// With bAllocateBuffer false, result.Data must already exist and hold at least size bytes,
        /// because it is copied into directly.
        /// </summary>
        int WriteData(
            byte[] data, int size, bool bAllocateBuffer, ref PacketFileReader.FileData result)
        {
            if (bAllocateBuffer)
            {
                result.Data = new byte[size];
            }

            Buffer.BlockCopy(data, 0, result.Data, 0, size);
            return size;
        }

        void ReleaseCryptoBuffer(byte[] buffer)
        {
            if (mDecryptor != null)
            {
                mDecryptor.ReleaseDecryptionBuffer(buffer);
                return;
            }

            mEncryptor.ReleaseEncryptionBuffer(buffer);
        }

        byte[] GetCryptoBuffer(int size)
        {
            if (mDecryptor == null)
                return mEncryptor.GetEncryptionBuffer(size);

            return mDecryptor.GetDecryptionBuffer(size);
        }

        int ReadDecryptedData(long objId, short compression, BinaryReader reader, int size, byte[] decryptedDataBuffer)
        {
            EnumCompressionType encryptionType = GetEncryption(compression);
            // With no encryption bits, the raw bytes are read straight into the buffer and no
            // decryptor is needed.
            if ((short)encryptionType == 0)
                return reader.Read(decryptedDataBuffer, 0, size);

            if (mDecryptor == null)
                throw new CmException(
                    "CANNOT_DECRYPT_DATA", objId);

            return mDecryptor.Decrypt(reader, size, encryptionType, decryptedDataBuffer);
        }

        EnumCompressionType RemoveEncryption(EnumCompressionType compression)
        {
            return compression & ~ENCRYPTION_MASK;
        }

        EnumCompressionType GetEncryption(short compression)
        {
            return (EnumCompressionType)(compression & SHORT_ENCRYPTION_MASK);
        }

        IDataDecryptor mDecryptor;
        IDataEncryptor mEncryptor;

        private const EnumCompressionType ENCRYPTION_MASK =
            EnumCompressionType.Aes128 |
            EnumCompressionType.Aes192 |
            EnumCompressionType.Aes256;

        private const short SHORT_ENCRYPTION_MASK = 3584;
    }
}
