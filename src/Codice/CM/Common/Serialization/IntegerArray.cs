/*
 * Abstract serializable array of T that subclasses specialise by supplying only per-element Read
 * and Write. Serialize writes an Int32 count followed by each element. Deserialize reads that
 * count and passes it to DeserializeForLength, which reads exactly that many elements back into a
 * new array.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Codice.CM.Common.Serialization
{
    [Serializable]
    public abstract class IntegerArray<T> : SerializationBase
    {
        public T[] Data
        {
            get { return mData; }
        }

        public int Length { get { return mData.Length; } }

        public void InitializeForAgregation()
        {
            mbSerializeOnSink = false;
        }

        /// <summary>
        /// Also callable directly when the length was read elsewhere. A negative length throws
        /// SerializationException, and zero yields an empty array without touching the reader.
        /// </summary>
        public void DeserializeForLength(PlasticBinaryReader br, int len)
        {
            if (len < 0)
                throw new SerializationException(
                    string.Format("Invalid array length: {0}", len));

            if (len == 0)
            {
                mData = new T[0];
                return;
            }

            List<T> values = new List<T>();

            for (int i = 0; i < len; i++)
                values.Add(Read(br));

            mData = values.ToArray();
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // A null array is written as count 0, so it reads back as an empty array rather than
            // null.
            if (mData == null)
            {
                bw.WriteInt32(0);
                return;
            }

            bw.WriteInt32(this.Data.Length);

            foreach (T value in this.Data)
                Write(bw, value);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // A null reader gives an empty array instead of throwing.
            if (br == null)
            {
                mData = new T[0];
                return;
            }

            int len = br.ReadInt32();

            DeserializeForLength(br, len);
        }

        protected IntegerArray(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }

        public IntegerArray(T[] data)
        {
            mData = data;
        }

        protected abstract void Write(PlasticBinaryWriter bw, T value);
        protected abstract T Read(PlasticBinaryReader br);

        T[] mData;
    }
}
