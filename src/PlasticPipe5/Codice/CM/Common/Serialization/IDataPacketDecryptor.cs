/*
 * Decrypts packet data under an EnumCompressionType, read from a BinaryReader or given as bytes,
 * returning an int and an out buffer.
 */
using System;
using System.IO;

namespace PlasticPipe5.Codice.CM.Common.Serialization
{
    public interface IDataPacketDecryptor : IDisposable
    {
        int Decrypt(BinaryReader reader, int size,
            EnumCompressionType encryption, out byte[] decryptedDataBuffer);

        int Decrypt(byte[] data, EnumCompressionType encryption,
            out byte[] decryptedDataBuffer);

        byte[] GetDecryptedDataBuffer();

        void Close();
    }
}
