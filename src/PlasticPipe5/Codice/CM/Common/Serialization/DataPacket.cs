using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace PlasticPipe5.Codice.CM.Common.Serialization
{
   /// <summary>
   /// mSize is -1 while a writer is active. Otherwise it holds the number of readable bytes in
   /// mBuffer.
   /// </summary>
   [Serializable]
    public class DataPacket : ISerializable
    {

      /// <summary>
      /// Create a packet with no buffer allocated to be initialized later
      /// </summary>
      public DataPacket() 
      {
         // With a custom channel, the payload is left out of serialization unless EnableSerialize
         // is called.
         mbSerialize = !CustomChannel;
      }

      internal CryptoDataHandler CryptoDataHandler
      {
         get { return mCryptoDataHandler; }
      }

      public void SetCryptoInfo(
          IDataPacketDecryptor decryptor,
          IDataPacketEncryptor encryptor)
      {
         // With neither side set there is no handler, so writers emit plain data.
         if (decryptor == null && encryptor == null)
         {
            mCryptoDataHandler = null;
            return;
         }

         mCryptoDataHandler = new CryptoDataHandler(
             decryptor,
             encryptor);
      }

      public void EnableFailOnNotDecryptedData()
      {
         mbFailOnNotDecryptedData = true;
      }

      public PacketFileReader GetReader()
      {
         CmAssert.AssertTrue(mSize > -1);
         return new PacketFileReader(this, mbFailOnNotDecryptedData);
      }

        public DataPacketWriter GetWriter() 
        {
            // The assert refuses a second writer on a packet already being written. mSize stays -1
            // until EndWrite calls SetSize.
            CmAssert.AssertTrue(mSize != -1);
            AllocateBuffer();
            mSize = -1;
            return new DataPacketWriter(this);
        }

        public static void SetBufferPoolSize(int size)
        {
            // Non-positive sizes are ignored.
            if (size > 0) mBufferPool.SetLimit(size);
        }

        public ObjectInfoReader GetObjectReader() 
        {
            CmAssert.AssertTrue(mSize > -1);
            return new ObjectInfoReader(this);
        }

        public byte[] GetBuffer()
        {
            return mBuffer;
        }

        /// <summary>
        /// Releases the buffer if it was allocated from BufferPool. If using directly
        /// a byte[] to back the packet, releasing it has no effects. 
        /// </summary>
        public void ReleaseBuffer()
        {
            // Only pooled buffers go back to the pool. Arrays given through FromBuffer or
            // InitFromBuffer stay with the caller.
            if (mBufferAllocated)
            {
                mBufferPool.ReleaseBuffer(mBuffer);
                mBuffer = null;
            }
        }

        /// <summary>
        /// Create a dataPacket from a buffer. The buffer must be read completely,
        /// since the packet does not know the "size" of the buffer contents. It just handles
        /// whatever length is passed. If the buffer should contain 100 bytes only, a buffer with 
        /// 200 bytes will read the contents until position 200.
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static DataPacket FromBuffer(byte[] buffer)
        {
            DataPacket packet = new DataPacket();
            packet.mBuffer = buffer;
            packet.mSize = buffer.Length;
            return packet;
        }

        public void InitFromBuffer(byte[] buffer)
        {
            mBuffer = buffer;
            mSize = buffer.Length;
        }

        /// <summary>
        /// Init the packet with values from a PlasticBinaryReader.
        /// This will create a buffer from the pool, so remember to call ReleaseBuffer()
        /// once the buffer is not needed anymore to make it available to other packets.
        /// </summary>
        /// <param name="reader"></param>
        public void InitFromReader(PlasticBinaryReader reader)
        {
            AllocateBuffer();

            int size = reader.ReadInt32();

            // The header size is checked against the pooled buffer's capacity before any bytes are
            // read into it.
            if (size < 0 || size > mBuffer.Length)
                throw new System.IO.InvalidDataException(
                    "Invalid data packet size: " + size);

            mSize = size;
            reader.Read(mBuffer, 0, size);
        }

        internal bool IsWriting()
        {
            return mSize == -1;
        }

        public long GetSize()
        {
            return mSize;
        }

      public void EnableSerialize()
      {
         mbSerialize = true;
      }

        internal void SetSize(long size)
        {
            mSize = size;
        }

      /// <summary>
      /// Only serialize the data if it needs to be sent
      /// </summary>
      [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
      public void GetObjectData(SerializationInfo info, StreamingContext context)
      {
         if (!mbSerialize)
         {
            // A null value makes the deserializing constructor leave mSize at 0.
            info.AddValue(SERIALIZATION_INFO_NAME_VALUE, null);
            return;
         }

         // Exactly mSize bytes are copied because a pooled buffer can be larger. Afterwards a
         // pooled buffer is released and this packet no longer holds the data.
         byte[] data = new byte[mSize];
         Buffer.BlockCopy(mBuffer, 0, data, 0, (int)mSize);

         ReleaseBuffer();

         info.AddValue(SERIALIZATION_INFO_NAME_VALUE, data);
      }

      protected DataPacket(
          SerializationInfo info,
          StreamingContext context)
      {
         mBuffer = (byte[])info.GetValue(
             SERIALIZATION_INFO_NAME_VALUE, typeof(byte[]));

         // This is important, sine it will enable client to detect correctly
         // that it must initialize the packet
         if (mBuffer != null)
         {
            // A null payload leaves mSize at 0 and mBuffer null.
            mSize = mBuffer.Length;
         }
      }

        private void AllocateBuffer()
        {
            // An existing buffer is kept and is not marked as pooled, so ReleaseBuffer will not
            // return it.
            if (mBuffer == null)
            {
                mBufferAllocated = true;
                mBuffer = mBufferPool.GetBuffer();
            }
        }

        public static DataPacket GetIOStatsDataPacket(int sizeMBytes)
        {
         // Out-of-range sizes return an empty packet instead of throwing.
         if (sizeMBytes < 0 || sizeMBytes > MaxPacketSizeInMB)
            return DataPacket.FromBuffer(new byte[0]);

         // The shared buffer is filled once under the lock. The fixed seed makes its bytes the
         // same every time.
         lock (syncLock)
         {
            if (mIOStatsRandomBuffer == null)
               mIOStatsRandomBuffer = InitIOStatsDataPacket();
         }

         // At full size the shared static array is used without copying, so writes to that
         // packet's buffer change it for later callers.
         if (sizeMBytes == MaxPacketSizeInMB)
            return DataPacket.FromBuffer(mIOStatsRandomBuffer);

         // For example, 2 MB gives 2 * 1024 * 1024 = 2097152 bytes, copied from the start of the
         // shared buffer.
         byte[] buffer = new byte[sizeMBytes * 1024 * 1024];
         System.Array.Copy(
             mIOStatsRandomBuffer, buffer, buffer.Length);

         return DataPacket.FromBuffer(buffer);
      }

      private static byte[] InitIOStatsDataPacket()
      {
         byte[] result = new byte[MaxPacketSizeInBytes];

         Random rnd = new Random(IOStatsSeed);

         rnd.NextBytes(result);

         return result;
      }

        /// <summary>
        /// This is read only in the constructor, so changing it affects packets created afterwards.
        /// </summary>
        public static bool CustomChannel = false;

        const int IOStatsSeed = 2097151;
        const int MaxPacketSizeInMB = 4;
        /// <summary>
        /// This must equal MaxPacketSizeInMB * 1024 * 1024 = 4 * 1048576.
        /// </summary>
        const int MaxPacketSizeInBytes = 4194304;

      CryptoDataHandler mCryptoDataHandler;
      static byte[] mIOStatsRandomBuffer;

      byte[] mBuffer = null;
      long mSize = 0;
      bool mBufferAllocated = false;
      bool mbSerialize = true;
      bool mbFailOnNotDecryptedData = false;

      const string SERIALIZATION_INFO_NAME_VALUE = "data";

      static BufferPool mBufferPool =
          new BufferPool("DataPacketPool", 0, 5);

      static object syncLock = new object();
   }
}
