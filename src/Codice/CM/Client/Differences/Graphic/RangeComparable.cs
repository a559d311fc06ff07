/*
 * Lets a part of another sequence be diffed on its own: index 0 reads element Start of the wrapped
 * content, so with Start 10 index 2 reads element 12, and NumElements is the given length.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// A run of elements of another IDiffComparable, indexed from 0.
    /// </summary>
    internal class RangeComparable : IDiffComparable
    {
        internal int Start { get { return mStart; } }

        internal RangeComparable(IDiffComparable content, int start, int length)
        {
            mContent = content;
            mStart = start;
            mLength = length;
        }

        public int NumElements
        {
            get { return mLength; }
        }

        public object GetElement(int index)
        {
            return mContent.GetElement(mStart + index);
        }

        public bool Equals(IDiffComparable other)
        {
            return false;
        }

        readonly IDiffComparable mContent;
        readonly int mStart;
        readonly int mLength;
    }
}
