using System;
using System.Collections;
using System.IO;

using Codice;
using Codice.CM.Common;

namespace Codice.CM.Common.Serialization
{
  public class PacketFileReader
  {
    internal PacketFileReader(
        DataPacket packet,
        bool bFailOnNotDecryptedData)
    {
      mPacket = packet;
      mbFailOnNotDecryptedData = bFailOnNotDecryptedData;

      mData = new MemoryStream(mPacket.GetBuffer());
      mReader = new BinaryReader(mData);

      if (!Eof())
      {
        mReader.ReadUInt32(); // total size
      }
    }

    public static int ReadFileData(
        BinaryReader reader,
        ref FileData data)
    {
      return DoReadFileData(
          ref data, reader, null, ReadOptions.ReadData);
    }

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

    public static void WriteFileData(
        FileData data,
        int dataSize,
        PlasticBinaryWriter writer)
    {
      writer.WriteShort(1); // data structure version
      writer.WriteLong(data.objId);
      writer.WriteShort(data.compression);
      writer.WriteUlong(data.segment);
      writer.WriteBool(data.bLastSegment);

      if (data.Data == null)
      {
        writer.WriteInt(0);
        return;
      }

      writer.WriteInt(dataSize);
      writer.WriteBytes(
          data.Data, 0, dataSize);
    }

    internal static int DoReadFileData(
        ref FileData result,
        BinaryReader reader,
        CryptoDataHandler cryptoHandler,
        ReadOptions options)
    {
      short ver = reader.ReadInt16();

      CmAssert.AssertTrue(ver == 1);

      result.objId = reader.ReadInt64();
      result.compression = reader.ReadInt16();
      result.segment = reader.ReadUInt64();
      result.bLastSegment = reader.ReadBoolean();

      int nSize = reader.ReadInt32();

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
      if (size == 0)
        return GetEmtpyData(ref result, options);

      if (cryptoHandler == null)
        return GetPlainData(ref result, reader, size, options);
      else
        return GetCypheredData(ref result, reader, size, cryptoHandler, options);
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
      CheckPlainData(ref result, options);

      if (IsReadOptionEnabled(options, ReadOptions.AllocateBuffer))
        result.Data = new byte[size];

      reader.Read(result.Data, 0, size);
      return size;
    }

    static int GetCypheredData(
        ref FileData result,
        BinaryReader reader,
        int size,
        CryptoDataHandler cryptHandler,
        ReadOptions options)
    {
      CypheredDataInfo info = 
        cryptHandler.ReadCypheredData(ref result, reader, size);

      result.compression = (short)info.Compression;

      if (IsReadOptionEnabled(options, ReadOptions.AllocateBuffer))
        result.Data = new byte[info.Size];

      System.Buffer.BlockCopy(
          info.Buffer, 0,
          result.Data, 0, info.Size);

      return info.Size;
    }

    static void CheckPlainData(ref FileData result, ReadOptions options)
    {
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
      return (options & option) == option;
    }

    public struct FileData
    {
        public long objId;
        public short compression;
        public ulong segment;
        public bool bLastSegment;
        public byte[] Data;
    }

    public bool Eof()
    {
      return mData.Position == mPacket.GetSize();
    }

    public FileData ReadFileData()
    {
      FileData result = new FileData();

      ReadOptions options = 
        ReadOptions.ReadData | ReadOptions.AllocateBuffer;

      if (mbFailOnNotDecryptedData)
        options |= ReadOptions.FailOnNotDecryptedData;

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

      while (!Eof())
      {
        FileData result = new FileData();
        DoReadFileData(
            ref result, mReader, mPacket.CryptoDataHandler, ReadOptions.None);
        results.Add(result);
      }

        // Go back.
      mReader.BaseStream.Seek(4, SeekOrigin.Begin);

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

    public bool BigPacketIsLast()
    {
      MemoryStream memStream =
                           new MemoryStream(mPacket.GetBuffer());

      BinaryReader lastBigPacket = new BinaryReader(memStream);

      lastBigPacket.ReadUInt32(); // Skip first 4 bytes, size.
      lastBigPacket.ReadInt16();  // Skip first 2 bytes, data structure version.

      lastBigPacket.ReadInt64();  // Skip objID corresponding to the last bigPacket.
      lastBigPacket.ReadInt16();  // Skip compression value.
      lastBigPacket.ReadUInt64(); // Skip the segment value of the last bigPacket.

      bool bIsLast = lastBigPacket.ReadBoolean();

      lastBigPacket.Close();

      return bIsLast;
    }

    public int ReadFileData(ref FileData data)
    {
      return DoReadFileData(
          ref data, mReader, mPacket.CryptoDataHandler, ReadOptions.ReadData);
    }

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
