using System;

namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// Lightweight block of comparable words into a LinealWords collection
    /// </summary>
    public class SubTextBlock : IDiffComparable
    {
        internal SubTextBlock(
            LinealWords linealWords,
            int startIndex,
            int count)
        {
            mLinealWords = linealWords;
            mStartIndex = startIndex;
            // Start and count are element indexes into the shared flat list, not line numbers.
            mNumElements = count;
        }

        /// <summary>
        /// Gets the total number of comparable elements in this sub-block.
        /// </summary>
        public int NumElements
        {
            get { return mNumElements; }
        }

        /// <summary>
        /// Retrieves the comparable element at the specified index within this sub-block.
        /// The index is relative to the sub-block (0 = first element in the sub-block), so it's offset to the parent LinealWords.
        /// </summary>
        /// <param name="index">Zero-based index relative to this sub-block (0 = first element in the sub-block)</param>
        /// <returns>The comparable element at the specified index</returns>
        public object GetElement(int index)
        {
            // The index is relative to this sub-block. With a start of 3, index 0 reads word 3 of
            // the parent list.
            if (index >= mNumElements)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            return mLinealWords.GetWord(index + mStartIndex);
        }

        /// <summary>
        /// Determines whether this sub-block is equal to another comparable block.
        /// Comparison is done element by element.
        /// </summary>
        /// <param name="block">The other block to compare with</param>
        /// <returns>True if same length and all corresponding elements are equal; otherwise false</returns>
        public bool Equals(IDiffComparable block)
        {
            // Different element counts mean unequal before any element is read.
            if (block.NumElements != NumElements)
            {
                return false;
            }

            for (int i = 0; i < NumElements; ++i)
            {
                if (!object.Equals(GetElement(i), block.GetElement(i)))
                {
                    return false;
                }
            }

            return true;
        }

        private readonly LinealWords mLinealWords;
        private readonly int mStartIndex;
        private readonly int mNumElements = -1;
    }

    /// <summary>
    /// Flat list of comparable elements extracted from multiple lines of a LineComparable array.
    /// Lazily initialized on first access for memory efficiency.
    /// </summary>
    internal class LinealWords
    {
        internal LinealWords(LineComparable[] lines)
        {
            mLines = lines;
        }

        internal object GetWord(int index)
        {
            if (mLinealWords == null)
            {
                // Flattened once on first access and reused afterwards.
                mLinealWords = CalculateLinealWords(mLines);
            }

            return mLinealWords[index];
        }

        private static System.Collections.Generic.List<Word> CalculateLinealWords(LineComparable[] lines)
        {
            var words = new System.Collections.Generic.List<Word>();
            foreach (var line in lines)
            {
                for (int i = 0; i < line.NumElements; ++i)
                {
                    // GenerateWords and GenerateCharWords only produce Word objects, so this cast
                    // holds.
                    words.Add((Word)line.GetElement(i));
                }
            }
            return words;
        }

        private readonly LineComparable[] mLines;
        private System.Collections.Generic.List<Word> mLinealWords;
    }
}
