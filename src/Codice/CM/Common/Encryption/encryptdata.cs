/*
 * Encrypts the contents of a pooled buffer and replaces the caller's buffer reference and length
 * with the encrypted result. It chooses which buffer to keep so that the one handed back is the
 * pool's size for the new length. The other buffers go back to the pool.
 */
using Codice.Utils.Buffers;

namespace Codice.CM.Common.Encryption
{
    public static class EncryptData
    {
        public static void EncryptUsingBufferPool(
            ref byte[] dataBuffer,
            ref int dataLength,
            IDataEncryptor encryptor,
            FlexibleBufferPool bufferPool)
        {
            byte[] encryptedBuffer = bufferPool.TakeBuffer(
                AesEncryptionService.CalculateEncryptedSize(dataLength), 0);

            try
            {
                // dataLength now holds the encrypted length, which includes salt and IV.
                dataLength = encryptor.Encrypt(dataBuffer, dataLength, encryptedBuffer);

                int poolSize = bufferPool.CalculateBufferSizeForSize(dataLength);

                // The scratch buffer already has the right pool size, so it becomes the result and
                // the plaintext buffer is returned.
                if (poolSize == encryptedBuffer.Length)
                {
                    bufferPool.ReturnBuffer(dataBuffer);
                    dataBuffer = encryptedBuffer;
                    return;
                }

                // The original buffer is the right size, so the ciphertext is copied back into it
                // and the scratch buffer is released.
                if (poolSize == dataBuffer.Length)
                {
                    System.Buffer.BlockCopy(encryptedBuffer, 0, dataBuffer, 0, dataLength);
                    bufferPool.ReturnBuffer(encryptedBuffer);
                    return;
                }

                // Neither size fits, so a fresh buffer sized for the encrypted length receives the
                // copy.
                bufferPool.ReturnBuffer(dataBuffer);
                dataBuffer = FlexibleBufferPool.Shared.TakeBuffer(dataLength, 0);
                System.Buffer.BlockCopy(encryptedBuffer, 0, dataBuffer, 0, dataLength);
                bufferPool.ReturnBuffer(encryptedBuffer);
            }
            catch
            {
                bufferPool.ReturnBuffer(encryptedBuffer);
                throw;
            }
        }
    }
}
