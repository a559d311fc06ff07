using System;
using System.Text;


namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// An array of comparable lines that can be compared word by word.
    /// </summary>
    public class TextBlock : IDiffComparable
    {
        /// <summary>
        /// Initializes a new instance of the TextBlock class containing comparable lines.
        /// </summary>
        /// <param name="linesByWord">Array of comparable lines to be contained</param>
        /// <param name="startLine">Absolute line number where the block starts</param>
        public TextBlock(
            LineComparable[] linesByWord,
            int startLine)
        {
            // The array is kept by reference, and LinealWords reads the same array when it first
            // flattens the words.
            mLines = linesByWord;
            mAbsoluteStartLine = startLine;
            mLinealWords = new LinealWords(linesByWord);
        }

        // Public Methods ---------------------------------------------------

        /// <summary>
        /// Builds a sub-block of this block starting from a specified line index and containing a specified number of lines.
        /// Returns null if the requested range exceeds the block boundaries or is empty.
        /// </summary>
        /// <param name="startIndex">Index of the first line in the sub-block</param>
        /// <param name="count">Number of lines in the sub-block</param>
        /// <returns>A new SubTextBlock representing the requested sub-range, or null if invalid</returns>
        public SubTextBlock BuildSubTextBlock(int startIndex, int count)
        {
            // Null covers negative starts, empty counts and ranges running past the last line.
            if ((startIndex < 0) || (count <= 0))
                return null;
            if (startIndex + count > mLines.Length)
                return null;
            // Line indexes become indexes into the flat element list. With lines of 3, 2 and 4
            // elements, BuildSubTextBlock(1, 2) starts at element 3 and spans 6.
            int initialWord = CalculateNumElements(mLines, 0, startIndex);
            int numWords = CalculateNumElements(mLines, startIndex, count);
            // The sub-block shares this block's LinealWords, so both read the same flattened list.
            return new SubTextBlock(mLinealWords, initialWord, numWords);
        }

        /// <summary>
        /// Returns the total number of comparable elements (words/characters) in this block.
        /// The value is lazily calculated on first access and cached thereafter.
        /// </summary>
        public int NumElements
        {
            get
            {
                // -1 works as "not computed" because a real count is never negative.
                if (mNumElements == -1)
                {
                    mNumElements =
                        CalculateNumElements(mLines, 0, mLines.Length);
                }

                return mNumElements;
            }
        }

        /// <summary>
        /// Returns the comparable element at the specified index, spanning lines as a flat list.
        /// </summary>
        public object GetElement(int index)
        {
            // The index runs across line boundaries. Element 0 of the second line comes right
            // after the last element of the first.
            return mLinealWords.GetWord(index);
        }

        /// <summary>
        /// Determines whether this block is equal to another comparable block.
        /// Comparison is done element by element.
        /// </summary>
        public bool Equals(IDiffComparable block)
        {
            // Blocks with different element counts are unequal without looking at any element.
            if (NumElements != block.NumElements)
                return false;
            for (int i = 0; i < NumElements; ++i)
            {
                if (!object.Equals(GetElement(i), block.GetElement(i)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a string representation of the block by concatenating all lines.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            foreach (LineComparable line in mLines)
            {
                builder.Append(line.ToString());
                // Every line, the last included, is followed by Environment.NewLine, whatever
                // ending the source used.
                builder.Append(Environment.NewLine);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Gets absolute initial line number of this block.
        /// </summary>
        public int AbsoluteStartLine { get { return mAbsoluteStartLine; } }

        /// <summary>
        /// Gets absolute ending line number of this block.
        /// </summary>
        public int AbsoluteEndLine
        {
            get { return mAbsoluteStartLine + mLines.Length - 1; }
        }

        /// <summary>
        /// Gets the number of lines in this text block.
        /// </summary>
        public int NumLines { get { return mLines.Length; } }

        // Private Methods ----------------------------------------------------------

        /// <summary>
        /// Calculates the total number of elements (words/characters) in a range of lines.
        /// Used to determine boundaries within the flat words array.
        /// </summary>
        private static int CalculateNumElements(
            LineComparable[] lines,
            int startIndex,
            int count)
        {
            int num = 0;
            // Callers must keep startIndex + count within lines.Length.
            for (int i = startIndex; i < (startIndex + count); ++i)
            {
                num += lines[i].NumElements;
            }

            return num;
        }

        /// <summary>
        /// Array of comparable lines that compose this block.
        /// </summary>
        readonly LineComparable[] mLines;

        /// <summary>
        /// Absolute line number where this block starts.
        /// </summary>
        readonly int mAbsoluteStartLine;

        /// <summary>
        /// Flat list of all comparable elements across all lines.
        /// </summary>
        readonly LinealWords mLinealWords;

        /// <summary>
        /// Cached count of comparable elements. -1 means not yet calculated.
        /// </summary>
        int mNumElements = -1; // -1 means not initialized
    }
}
