/*
 * Declares decryption from a BinaryReader or from a byte array into a caller-given buffer, each
 * returning an int, plus paired calls to obtain and release such buffers.
 */
using Codice.CM.Common;
using System.IO;


namespace Codice.CM.Common
{
    public interface IDataDecryptor
    {
        int Decrypt(BinaryReader reader, int size, EnumCompressionType encryption, byte[] decryptedDataBuffer);
        int Decrypt(byte[] data, int dataLen, EnumCompressionType encryption, byte[] decryptedDataBuffer);
        byte[] GetDecryptionBuffer(int size);
        void ReleaseDecryptionBuffer(byte[] buffer);
    }
}
