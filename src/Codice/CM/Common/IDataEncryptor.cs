/*
 * Declares encryption into a caller-given buffer that returns an int, or straight into a
 * PlasticBinaryWriter. EncryptionType exposes the kind, and paired calls obtain and release
 * buffers by size.
 */
using Codice.CM.Common.Serialization;


namespace Codice.CM.Common
{
    public interface IDataEncryptor
    {
        EnumCompressionType EncryptionType { get; }
        int Encrypt(byte[] data,
            int dataSize,
            byte[] encryptionBuffer);
        void Encrypt(byte[] data,
            int dataSize,
            PlasticBinaryWriter writer);
        byte[] GetEncryptionBuffer(int dataSize);
        void ReleaseEncryptionBuffer(byte[] buffer);
    }
}
