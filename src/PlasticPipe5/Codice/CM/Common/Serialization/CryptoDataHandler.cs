/*
 * Re-encodes object data that moves between sides that may use different encryption. Data flagged
 * as encrypted is decrypted with the decryptor, then encrypted again when an encryptor is set. The
 * short compression value carries the encryption kind in bits 9 to 11 (0x0E00) alongside the other
 * compression bits. On the write path WriteCypheredData decrypts, then writes a length-prefixed
 * block or passes the data to the encryptor. On the read path ReadCypheredData decrypts from a
 * stream and then re-encrypts into a CypheredDataInfo, while GetCompression gives the header value
 * that matches the produced bytes.
 */
namespace PlasticPipe5.Codice.CM.Common.Serialization
{
   class CryptoDataHandler
   {
      internal CryptoDataHandler(
          IDataPacketDecryptor decryptor,
          IDataPacketEncryptor encryptor)
      {
         mDecryptor = decryptor;
         mEncryptor = encryptor;
      }

      internal static bool IsEncrypted(short compression)
      {
         return (compression & SHORT_ENCRYPTION_MASK) != 0;
      }

      /// <summary>
      /// Computes the compression value written next to re-encoded data. Encryption bits are
      /// cleared when a decryptor will strip them, then the encryptor's type is OR-ed in. Example:
      /// 0x0A01 with a decryptor and no encryptor becomes 0x0001.
      /// </summary>
      internal short GetCompression(short compression)
      {
         EnumCompressionType cmp = (EnumCompressionType)compression;

         if (mDecryptor != null)
            cmp = RemoveEncryption(cmp);

         if (mEncryptor != null)
            cmp = (EnumCompressionType)(
                (short)cmp | (short)mEncryptor.EncryptionType);

            return (short)cmp;
      }

      internal void WriteCypheredData(
          long objId, byte[] data,
          short compression,
          PlasticBinaryWriter writer)
      {
         // DecryptData may swap data for the decryptor's output buffer, whose valid length is
         // dataSize rather than data.Length.
         int dataSize = DecryptData(
                            objId,
                            compression,
                            ref data);

         WriteEncryptedData(data, dataSize, writer);
      }

      int DecryptData(long objId, short compression, ref byte[] data)
      {
         if (!IsEncrypted(compression))
            return data.Length;

         // Encrypted input with no decryptor cannot be re-encoded, so it fails with the object id.
         if (mDecryptor == null)
            throw new CmException("CANNOT_DECRYPT_DATA", objId);

         EnumCompressionType cmp = GetEncryption(compression);

         byte[] dataCyphered;

         int dataSize = mDecryptor.Decrypt(
                        data,
                        cmp,
                        out dataCyphered);

         data = dataCyphered;
         return dataSize;
      }

      void WriteEncryptedData(
          byte[] data, int size,
          PlasticBinaryWriter writer)
      {
         if (mEncryptor != null)
         {
            mEncryptor.Encrypt(data, size, writer);
            return;
         }

         writer.WriteInt(size);
         writer.WriteBytes(data, 0, size);
      }

      internal CypheredDataInfo ReadCypheredData(
          ref PacketFileReader.FileData result,
          System.IO.BinaryReader reader, int size)
      {
         CypheredDataInfo dataInfo = ReadDecryptedData(
                                    ref result, reader, size);

         EncryptData(dataInfo);
         return dataInfo;
      }

      CypheredDataInfo ReadDecryptedData(
          ref PacketFileReader.FileData result,
          System.IO.BinaryReader reader, int size)
      {
         CypheredDataInfo dataInfo = new CypheredDataInfo();

         dataInfo.Compression = (EnumCompressionType)result.compression;

         if (!IsEncrypted(dataInfo.Compression))
         {
            // Plain input is read into a buffer borrowed from whichever side is present.
            // DataPacket builds this handler only when at least one of the two is non-null.
            dataInfo.Buffer = mDecryptor != null ?
                mDecryptor.GetDecryptedDataBuffer() :          // assign buffer
                mEncryptor.GetTmpBuffer();                     // read buffer

            // Read can return fewer bytes than requested, so Size keeps the actual count.
            dataInfo.Size = reader.Read(dataInfo.Buffer, 0, size);
            return dataInfo;
         }

         if (mDecryptor == null)
            throw new CmException("CANNOT_DECRYPT_DATA", result.objId);

         // This call also clears the encryption bits from dataInfo.Compression, so EncryptData
         // later ORs the new type onto clean bits.
         EnumCompressionType cmp = ExtractEncryption(dataInfo);

         dataInfo.Size = mDecryptor.Decrypt(
                             reader, size, cmp,
                             out dataInfo.Buffer);
         
         return dataInfo;
      }

      void EncryptData(CypheredDataInfo data)
      {
         // Without an encryptor, the decrypted data and the stripped compression are returned
         // unchanged.
         if (mEncryptor == null)
            return;

         data.Compression = (EnumCompressionType)(
             (short)data.Compression | (short)mEncryptor.EncryptionType);

         byte[] dataCyphered;

         data.Size = mEncryptor.Encrypt(
             data.Buffer, data.Size, out dataCyphered);

         data.Buffer = dataCyphered;
      }

      EnumCompressionType ExtractEncryption(CypheredDataInfo data)
      {
         EnumCompressionType encryption = (EnumCompressionType)(
                  (short)data.Compression & SHORT_ENCRYPTION_MASK);

         data.Compression = (EnumCompressionType)(
             (short)data.Compression & ~(short)encryption);

         return encryption;
      }

      bool IsEncrypted(
          EnumCompressionType compression)
      {
         return ((short)compression & SHORT_ENCRYPTION_MASK) != 0;
      }

      EnumCompressionType RemoveEncryption(
          EnumCompressionType compression)
      {
         // AND with the negated mask
         return (EnumCompressionType)
             ((short)compression & ~SHORT_ENCRYPTION_MASK);
      }

      EnumCompressionType GetEncryption(short compression)
      {
         return (EnumCompressionType)(compression & SHORT_ENCRYPTION_MASK);
      }

      IDataPacketDecryptor mDecryptor;
      IDataPacketEncryptor mEncryptor;

      const EnumCompressionType ENCRYPTION_MASK =
         EnumCompressionType.Aes128
         | EnumCompressionType.Aes192
         | EnumCompressionType.Aes256;

      // the aes block uses 3 bits of the high byte -> 
      // BLOCK BIT MASK = 0000111000000000 = MSB 0000 1110 0000 0000 LSB

      const short SHORT_ENCRYPTION_MASK = 7 << 9; /*00001110 00000000*/
   }

   /// <summary>
   /// Holds the result of the read path. Size is the valid length, which can be less than
   /// Buffer.Length when a shared buffer is used.
   /// </summary>
   class CypheredDataInfo
   {
      internal EnumCompressionType Compression;
      internal byte[] Buffer;
      internal int Size;
   }
}
