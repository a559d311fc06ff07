using System;

namespace PlasticPipe5.Codice.CM.Common.Serialization
{
    /// <summary>
    /// Process streams from the Server, so they can read and write file information
    /// from the transmission or not.
    /// </summary>
    public interface IDataPacketEncryptor : IDisposable
    {
        /// <summary>
        /// Type of encryption determined by the process or pipe changing streams
        /// remotely.
        /// </summary>
        EnumCompressionType EncryptionType { get; }

        /// <summary>
        /// Return the encrypted value of a buffer with an initial size.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="dataSize">The initial size of the buffer.</param>
        /// <param name="encryptionBuffer"></param>
        /// <returns></returns>
        int Encrypt(byte[] data, int dataSize, out byte[] encryptionBuffer);

        /// <summary>
        /// Encrypt
        /// </summary>
        /// <param name="data"></param>
        /// <param name="dataSize"></param>
        /// <param name="writer"></param>
        void Encrypt(byte[] data, int dataSize, PlasticBinaryWriter writer);

        /// <summary>
        /// Returns a temporal buffer to encrypt files and other data blocks. As
        /// this buffer have to be read by external actors buffers created temporally are returned so
        /// they can be read and possibly discarded.
        /// </summary>
        /// <returns></returns>
        byte[] GetTmpBuffer();

        /// <summary>
        /// Stop the operation, release memory.
        /// </summary>
        void Close();
    }
}
