/*
 * Wraps a DiffContent as a sequence of lines for the diff, splitting its text again with the
 * chosen comparison method so that line equality follows that method, while Content keeps the
 * original. Element access and line text go straight to the split lines.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// The lines of a DiffContent compared with the given method.
    /// </summary>
    public class DiffComparableContent : IDiffComparable
    {
        public DiffContent Content { get { return mContent; } }
        public ComparisonMethodTypes ComparisonMethod { get { return mComparisonMethod; } }

        public DiffComparableContent(DiffContent content, ComparisonMethodTypes comparisonMethod)
        {
            mContent = content;
            mComparisonMethod = comparisonMethod;
            // The content's own TextFile is split with NotIgnore, so the text is split again here
            // rather than reused.
            mLines = DiffContent.BuildTextFile(content.Text, comparisonMethod);
        }

        public int NumElements
        {
            get { return mLines.NumElements; }
        }

        public object GetElement(int index)
        {
            return mLines.GetElement(index);
        }

        public string GetLine(int index)
        {
            return mLines.GetString(index);
        }

        public bool Equals(IDiffComparable other)
        {
            DiffComparableContent otherContent = other as DiffComparableContent;

            if (otherContent == null)
                return false;

            return mLines.Equals(otherContent.mLines);
        }

        readonly DiffContent mContent;
        readonly ComparisonMethodTypes mComparisonMethod;
        readonly TextFile mLines;
    }
}
