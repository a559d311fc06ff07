/*
 * Holds one block of serialized file data and tracks whether it is being written or is ready to
 * read. mSize is -1 while a DataPacketWriter fills the buffer and holds the byte count otherwise,
 * so GetWriter comes before the writer's EndWrite and GetReader after it. A buffer taken from
 * FlexibleBufferPool is returned by ReleaseBuffer or the finalizer. A buffer supplied through
 * FromBuffer or InitFromBuffer is never returned to the pool. Crypto settings reach the writer and
 * reader through CryptoDataHandler.
 */
using System;
using System.IO;

using Codice.Utils.Buffers;

namespace Codice.CM.Common.Serialization
{
    public class DataPacket
    {
        internal CryptoDataHandler CryptoDataHandler
        {
            get { return mCryptoDataHandler; }
        }

        public DataPacket()
        {
        }

        /// <summary>
        /// With neither decryptor nor encryptor there is no handler, and writers and readers pass
        /// data through unchanged.
        /// </summary>
        public void SetCryptoInfo(
            IDataDecryptor decryptor, IDataEncryptor encryptor)
        {
            if (decryptor == null && encryptor == null)
            {
                mCryptoDataHandler = null;
                return;
            }

            mCryptoDataHandler = new CryptoDataHandler(decryptor, encryptor);
        }

        public void EnableFailOnNotDecryptedData()
        {
            mbFailOnNotDecryptedData = true;
        }

        public void DisableFailOnNotDecryptedData()
        {
            mbFailOnNotDecryptedData = false;
        }

        public PacketFileReader GetReader()
        {
            CmAssert.AssertTrue(mSize > -1);
            return new PacketFileReader(this, mbFailOnNotDecryptedData);
        }

        public DataPacketWriter GetWriter()
        {
            // Fails if a writer is already active, because -1 marks the writing state.
            CmAssert.AssertTrue(mSize != -1);

            AllocateBuffer();

            // We cannot allocate a buffer each time we need to
            // write a FileInfo, because it's too slow. So allocate a large buffer
            // and then use memory stream to write to it.
            mSize = -1;

            return new DataPacketWriter(this);
        }

        public byte[] GetBuffer()
        {
            return mBuffer;
        }

        /// <summary>
        /// Only pool buffers go back to the pool. Caller-supplied arrays are left alone.
        /// </summary>
        public void ReleaseBuffer()
        {
            if (mBufferAllocated)
            {
                FlexibleBufferPool.Shared.ReturnBuffer(mBuffer);
                mBuffer = null;
            }
        }

        public static DataPacket FromBuffer(byte[] buffer)
        {
            DataPacket result = new DataPacket();

            result.mBuffer = buffer;
            result.mSize = buffer.Length;

            return result;
        }

        /// <summary>
        /// Any pooled buffer is released first so it isn't lost. The new buffer is then marked
        /// caller-owned, so ReleaseBuffer will not return it to the pool.
        /// </summary>
        public void InitFromBuffer(byte[] buffer)
        {
            ReleaseBuffer();
            mBufferAllocated = false;
            mBuffer = buffer;
            mSize = buffer.Length;
        }

        /// <summary>
        /// Reads an Int32 length and then that many bytes into the pooled buffer. A negative
        /// length, or one larger than the buffer, throws InvalidDataException before anything is
        /// copied.
        /// </summary>
        public void InitFromReader(PlasticBinaryReader reader)
        {
            AllocateBuffer();

            int size = reader.ReadInt32();
            if (size < 0 || size > mBuffer.Length)
                throw new InvalidDataException(string.Format(
                    "Invalid data packet size: {0}. Buffer size: {1}.",
                    size, mBuffer.Length));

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

        internal void SetSize(long size)
        {
            mSize = size;
        }

        void AllocateBuffer()
        {
            // An existing buffer is reused; the pool is only asked when there is none.
            if (mBuffer == null)
            {
                mBufferAllocated = true;

                mBuffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(5242880);
            }
        }

        /// <summary>
        /// Returns a packet of pseudo-random bytes that are the same on every run, built once from
        /// a fixed seed and shared. Sizes outside 0 to 4 MB give an empty packet, and 4 gives the
        /// shared array itself. For example, 2 copies the first 2 * 1024 * 1024 = 2097152 bytes
        /// into a new array.
        /// </summary>
        public static DataPacket GetIOStatsDataPacket(int sizeMBytes)
        {
            if (sizeMBytes < 0 || sizeMBytes > MaxPacketSizeInMB)
                return FromBuffer(new byte[0]);

            // The lock makes sure only one thread builds the shared buffer.
            lock (syncLock)
            {
                if (mIOStatsRandomBuffer == null)
                    mIOStatsRandomBuffer = InitIOStatsDataPacket();
            }

            if (sizeMBytes == MaxPacketSizeInMB)
                return FromBuffer(mIOStatsRandomBuffer);

            byte[] smallBuffer = new byte[sizeMBytes * 1024 * 1024];
            Array.Copy(mIOStatsRandomBuffer, smallBuffer, smallBuffer.Length);

            return FromBuffer(smallBuffer);
        }

        static byte[] InitIOStatsDataPacket()
        {
            byte[] result = new byte[MaxPacketSizeInBytes];

            Random rnd = new Random(IOStatsSeed);
            rnd.NextBytes(result);

            return result;
        }

        ~DataPacket()
        {
            ReleaseBuffer();
        }

        static object syncLock = new object();

        byte[] mBuffer;
        long mSize;

        bool mBufferAllocated;

        bool mbFailOnNotDecryptedData;

        CryptoDataHandler mCryptoDataHandler;

        static byte[] mIOStatsRandomBuffer;

        const int IOStatsSeed = 2097151;
        const int MaxPacketSizeInMB = 4;
        const int MaxPacketSizeInBytes = MaxPacketSizeInMB * 1024 * 1024;
    }
}
