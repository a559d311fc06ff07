/*
 * Serializes an array of integers as a count followed by each element. LongArray and ULongArray
 * supply the per-element read and write for signed and unsigned 64-bit values. Deserialize rejects
 * impossible counts before allocating, and a null array is written as a zero count, so it comes
 * back as an empty array.
 */
using System;
using System.Runtime.Serialization;
using PlasticPipe5.Codice.LogWrapper;

namespace PlasticPipe5.Codice.CM.Common.Serialization
{
    [Serializable]
    public abstract class IntegerArray<T> : SerializationBase
    {
        T[] mData = null;

        protected IntegerArray(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }

        public IntegerArray(T[] data)
        {
            mData = data;
        }

        public T[] Data { get { return mData; } }

        public int Length { get { return mData.Length; } }

        /// <summary>
        /// Clears sink mode so GetObjectData writes the array bytes rather than a null entry.
        /// </summary>
        public void InitializeForAgregation()
        {
            mbSerializeOnSink = false;
        }

        public override void Serialize(PlasticBinaryWriter bw)
        { 
            if (mData == null)
            {
                bw.WriteInt(0);
                return;
            }

            bw.WriteInt(Data.Length);

            foreach(T value in Data)
            {
                Write(bw, value);
            }
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // A null reader, which comes from a null payload, gives an empty array.
            if (br == null)
            {
                mData = new T[0];
                return;
            }

            int count = br.ReadInt32();

            // Example: a count of 100 with only 40 bytes left throws before the array is
            // allocated.
            if (count < 0 || count > br.BaseStream.Length - br.BaseStream.Position)
                throw new SerializationException("Invalid element count: " + count);

            mData = new T[count];

            if (count == 0)
                return;

            for(int i = 0 ; i < count; i++)
            {
                mData[i] = Read(br);
            }
        }

        /// <summary>
        /// Write and Read must consume the same bytes per element, since elements are stored back
        /// to back with nothing between them.
        /// </summary>
        protected abstract void Write(PlasticBinaryWriter bw, T value);
        protected abstract T Read(PlasticBinaryReader br);
    }

    [Serializable]
    public class LongArray : IntegerArray<long>
    {
        protected LongArray(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }

        public LongArray(long[] data) : base(data)
        {
        }

        protected override void Write(PlasticBinaryWriter bw, long value)
        {
            // Paired with ReadInt64 in Read.
            bw.WriteLong(value);
        }

        protected override long Read(PlasticBinaryReader br)
        {
            return br.ReadInt64();
        }
    }

    [Serializable]
    public class ULongArray : IntegerArray<ulong>
    {
        protected ULongArray(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }

        public ULongArray(ulong[] data) : base(data)
        {
        }

        protected override void Write(PlasticBinaryWriter bw, ulong value)
        {
            // Paired with ReadUInt64 in Read.
            bw.WriteUlong(value);
        }

        protected override ulong Read(PlasticBinaryReader br)
        {
            return br.ReadUInt64();
        }
    }

}
