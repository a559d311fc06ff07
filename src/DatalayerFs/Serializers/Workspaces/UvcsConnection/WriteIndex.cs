using System.Collections.Generic;

namespace DatalayerFs.Serializers.Workspaces.UvcsConnection
{
    /// <summary>
    /// Gives each distinct value a 16-bit index, in the order the values are first seen. Values
    /// lists them in index order, so writing Values writes each value at its index.
    /// </summary>
    internal class WriteIndex<T>
    {
        internal WriteIndex(int capacity)
        {
            mIndexes = new Dictionary<T, short>(capacity);
            mValues = new List<T>(capacity);
        }

        internal List<T> Values
        {
            get { return mValues; }
        }

        /// <summary>
        /// A null value gives -1 and is not stored.
        /// </summary>
        internal short GetIndex(T value)
        {
            if (value == null)
                return -1;

            short index;
            if (mIndexes.TryGetValue(value, out index))
                return index;

            index = (short)mValues.Count;
            mIndexes.Add(value, index);
            mValues.Add(value);

            return index;
        }

        readonly Dictionary<T, short> mIndexes;
        readonly List<T> mValues;
    }
}
