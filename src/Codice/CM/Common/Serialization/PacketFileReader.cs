/*
 * Reads the entries of a data packet held in memory. The packet is a 4-byte total size followed by
 * entries, each a part marker, object id, compression, segment number, last-segment flag, a 32-bit
 * size and that many data bytes. An instance keeps one BinaryReader over the packet buffer, so
 * ReadFileData, ReadFileMetadata and ReadFileMetadatas all advance one shared position, and Reset
 * sends it back to the first entry. Every read goes through DoReadFileData, whose ReadOptions
 * flags decide whether the data is skipped or read, whether a new buffer is allocated or the
 * caller's is filled, and whether encrypted data read without a crypto handler raises an error.
 * WriteFile writes one entry in the same layout.
 */
using System;
using System.Collections;
using System.IO;

using Codice;
using Codice.CM.Common;

namespace Codice.CM.Common.Serialization
{
  public class PacketFileReader
  {
    /// <summary>
    /// The packet's crypto handler, when it has one, decrypts the data of entries read through this
    /// instance; bFailOnNotDecryptedData only matters for entries read without a handler.
    /// </summary>
    internal PacketFileReader(
        DataPacket packet,
        bool bFailOnNotDecryptedData)
    {
      mPacket = packet;
      mbFailOnNotDecryptedData = bFailOnNotDecryptedData;

      mData = new MemoryStream(mPacket.GetBuffer());
      mReader = new BinaryReader(mData);

      // Skips the 4-byte total size so the position lands on the first entry, ENTRIES_OFFSET; a
      // packet whose size is 0 stays at position 0.
      if (!Eof())
      {
        mReader.ReadUInt32(); // total size
      }
    }

    /// <summary>
    /// Kind of each entry of a packet. The first field of every entry holds it.
    /// </summary>
    public enum EnumFilePart : short
    {
        DATA = 1
    }

    /// <summary>
    /// Compression values an entry is written with.
    /// </summary>
    public static class PacketCompression
    {
        public const short PacketCompressionNone = (short)EnumCompressionType.None;
    }

    /// <summary>
    /// No buffer is allocated, so the caller's data.Data must be at least as long as the entry's
    /// data; the return value is that length, and no crypto handler is used.
    /// </summary>
    public static int ReadFileData(
        BinaryReader reader,
        ref FileData data)
    {
      return DoReadFileData(
          ref data, reader, null, ReadOptions.ReadData);
    }

    /// <summary>
    /// A new Data array is allocated for the entry, so the result does not share a buffer with
    /// anything else.
    /// </summary>
    public static FileData ReadFileData(BinaryReader reader)
    {
      FileData result = new FileData();

      DoReadFileData(
          ref result,
          reader,
          null,
          ReadOptions.ReadData | ReadOptions.AllocateBuffer);

      return result;
    }

    /// <summary>
    /// Writes one entry in the layout DataPacketWriter uses, so it reads back with
    /// ReadFileData.
    /// </summary>
    public static void WriteFile(
        long objId,
        short compression,
        ulong segment,
        bool bLastSegment,
        byte[] data,
        int dataSize,
        PlasticBinaryWriter writer)
    {
      // The header goes out in the order DoReadFileData reads it; changing the order or the width
      // of any field breaks reading.
      writer.WriteInt16((short)EnumFilePart.DATA);
      writer.WriteInt64(objId);
      writer.WriteInt16(compression);
      writer.WriteUInt64(segment);
      writer.WriteBool(bLastSegment);

      // A null buffer is written as size 0 whatever dataSize holds; reading it back gives an empty
      // array under AllocateBuffer and otherwise leaves Data as it was.
      if (data == null)
      {
        writer.WriteInt32(0);
        return;
      }

      // Only the first dataSize bytes are written, so data may be a larger, reused buffer.
      writer.WriteInt32(dataSize);
      writer.WriteBytes(data, 0, dataSize);
    }

    internal static int DoReadFileData(
        ref FileData result,
        BinaryReader reader,
        CryptoDataHandler cryptoHandler,
        ReadOptions options)
    {
      // The header read here takes 25 bytes: 2 for the part, 8 for objId, 2 for compression, 8 for
      // segment, 1 for the flag and 4 for the size.
      short part = reader.ReadInt16();

      if (part != (short)EnumFilePart.DATA)
        throw new CmException("INVALID_DATA_PACKET", part);

      result.objId = reader.ReadInt64();
      result.compression = reader.ReadInt16();
      result.segment = reader.ReadUInt64();
      result.bLastSegment = reader.ReadBoolean();

      int nSize = reader.ReadInt32();

      // Without ReadData the data bytes are skipped by seeking, which leaves Data untouched and
      // the stream at the next entry; the size is still returned.
      if ((options & ReadOptions.ReadData) == 0)
      {
        reader.BaseStream.Seek(nSize, SeekOrigin.Current);
        return nSize;
      }

      return 
        GetData(
          ref result,
          reader,
          nSize,
          cryptoHandler,
          options);
    }
 
    static int GetData(
        ref FileData result,
        BinaryReader reader,
        int size,
        CryptoDataHandler cryptoHandler,
        ReadOptions options)
    {
      // A size of zero reads no bytes, whether or not there is a crypto handler.
      if (size == 0)
        return GetEmtpyData(ref result, options);

      // Only the path without a handler checks for undecryptable data; with a handler, both
      // decryption and buffer allocation are left to it.
      if (cryptoHandler == null)
        return GetPlainData(ref result, reader, size, options);
      else
        return cryptoHandler.ReadCypheredData(
            ref result, reader, size,
            IsReadOptionEnabled(options, ReadOptions.AllocateBuffer));
    }

    static int GetEmtpyData(ref FileData result, ReadOptions options)
    {
      if (IsReadOptionEnabled(options, ReadOptions.AllocateBuffer))
        result.Data = new byte[0];

      return 0;
    }

    static int GetPlainData(
        ref FileData result,
        BinaryReader reader,
        int size,
        ReadOptions options)
    {
      // This throws before any data bytes are consumed, so the stream is left just after the entry
      // header.
      CheckPlainData(ref result, options);

      // Without AllocateBuffer the caller's result.Data is filled from index 0 and must be at
      // least size long.
      if (IsReadOptionEnabled(options, ReadOptions.AllocateBuffer))
        result.Data = new byte[size];

      int read = 0;
      // Read may return fewer bytes than asked for, so the loop repeats; a size of 10 read as 6
      // and then 4 ends with read = 10. A count of 0 means the stream ended early.
      while (read < size)
      {
        int count = reader.Read(result.Data, read, size - read);
        if (count == 0)
          throw new EndOfStreamException();
        read += count;
      }

      return size;
    }

    static void CheckPlainData(ref FileData result, ReadOptions options)
    {
      // When the option is off, encrypted bytes are returned as they are stored.
      if (!IsReadOptionEnabled(options, ReadOptions.FailOnNotDecryptedData))
        return;

      if (!CryptoDataHandler.IsEncrypted(result.compression))
        return;

      throw new CmException(
          "CANNOT_DECRYPT_DATA", result.objId);
    }

    static bool IsReadOptionEnabled(
        ReadOptions options, ReadOptions option)
    {
      // Tests every bit of option. For example, options 3 (ReadData|AllocateBuffer) & 2 gives 2,
      // so AllocateBuffer is on.
      return (options & option) == option;
    }

    /// <summary>
    /// The read methods fill this in place through ref; reads of metadata only do not set Data.
    /// </summary>
    public struct FileData
    {
        public long objId;
        public short compression;
        public ulong segment;
        public bool bLastSegment;
        public byte[] Data;

        /// <summary>
        /// Archived (and purged) segments hold an ExternalDataInfo under the NoneExternal
        /// compression (256) instead of their data.
        /// </summary>
        public bool IsArchivedData()
        {
            return compression == (short)EnumCompressionType.NoneExternal;
        }
    }

    public bool Eof()
    {
      // Compares the position with the packet's size, not with the length of the stream.
      return mData.Position == mPacket.GetSize();
    }

    public FileData ReadFileData()
    {
      FileData result = new FileData();

      ReadOptions options = 
        ReadOptions.ReadData | ReadOptions.AllocateBuffer;

      if (mbFailOnNotDecryptedData)
        options |= ReadOptions.FailOnNotDecryptedData;

      // Each call allocates a new Data array, so a result can be kept after the next read.
      DoReadFileData(
          ref result,
          mReader,
          mPacket.CryptoDataHandler,
          options);

      return result;
    }

    public FileData[] ReadFileMetadatas()
    {
      ArrayList results = new ArrayList();

      // Starts from the current position, so entries already read are not listed; the Reset
      // afterwards puts the position at the first entry, wherever it was before.
      while (!Eof())
      {
        FileData result = new FileData();
        DoReadFileData(
            ref result, mReader, mPacket.CryptoDataHandler, ReadOptions.None);
        results.Add(result);
      }

      Reset();

      return results.ToArray(typeof(FileData))
        as FileData[];
    }

    public void CloseRead()
    {
      if (mReader != null)
      {
        mReader.Close();
        mReader = null;
      }

      if (mData != null)
      {
        mData.Close();
        mData = null;
      }
    }

    /// <summary>
    /// Uses its own stream over the packet buffer so the shared read position does not move; it
    /// returns the last-segment flag of the packet's first entry.
    /// </summary>
    public bool BigPacketIsLast()
    {
      MemoryStream memStream =
                           new MemoryStream(mPacket.GetBuffer());

      BinaryReader lastBigPacket = new BinaryReader(memStream);

      lastBigPacket.ReadUInt32(); // Skip first 4 bytes, size.
      lastBigPacket.ReadInt16();  // Skip first 2 bytes, the entry part.

      lastBigPacket.ReadInt64();  // Skip objID corresponding to the last bigPacket.
      lastBigPacket.ReadInt16();  // Skip compression value.
      lastBigPacket.ReadUInt64(); // Skip the segment value of the last bigPacket.

      bool bIsLast = lastBigPacket.ReadBoolean();

      lastBigPacket.Close();

      return bIsLast;
    }

    /// <summary>
    /// The caller supplies a Data buffer big enough for the entry; the fail option follows the
    /// constructor's flag, and AllocateBuffer is never set here.
    /// </summary>
    public int ReadFileData(ref FileData data)
    {
      return DoReadFileData(
          ref data, mReader, mPacket.CryptoDataHandler, GetReadDataOptions());
    }

    /// <summary>
    /// Reads the fields of the next entry and skips its data; returns the size of
    /// that data.
    /// </summary>
    public int ReadFileMetadata(ref FileData data)
    {
      return DoReadFileData(
          ref data, mReader, mPacket.CryptoDataHandler, ReadOptions.None);
    }

    /// <summary>
    /// Offset of the next entry from the start of the packet.
    /// </summary>
    public int GetCurrentOffset()
    {
      return (int)mData.Position;
    }

    /// <summary>
    /// Goes back to the first entry.
    /// </summary>
    public void Reset()
    {
      mData.Seek(ENTRIES_OFFSET, SeekOrigin.Begin);
    }

    ReadOptions GetReadDataOptions()
    {
      if (mbFailOnNotDecryptedData)
        return ReadOptions.ReadData | ReadOptions.FailOnNotDecryptedData;

      return ReadOptions.ReadData;
    }

    /// <summary>
    /// Size of the UInt32 total-size header that comes before the first entry.
    /// </summary>
    const int ENTRIES_OFFSET = 4;

    /// <summary>
    /// The values combine as flags; None, used for reads of metadata only, skips the data bytes.
    /// </summary>
    [Flags]
    internal enum ReadOptions
    {
        None = 0,
        ReadData = 1,
        AllocateBuffer = 2,
        FailOnNotDecryptedData = 4
    }

    DataPacket mPacket;
    bool mbFailOnNotDecryptedData;

    MemoryStream mData;
    BinaryReader mReader;
  }
}
