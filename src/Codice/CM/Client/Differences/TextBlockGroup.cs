using System.Collections.Generic;

namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// Represents a group of text blocks used in diff comparison, containing separate
    /// base and compare sides of a DifferencesBlock. Each side is represented as a
    /// TextBlock of comparable lines.
    /// </summary>
    public class TextBlockGroup
    {
        /// <summary>
        /// Initializes a new instance of the TextBlockGroup class by extracting
        /// base and comparison lines from a DifferencesBlock and converting them
        /// to comparable text blocks.
        /// </summary>
        /// <param name="diffBlock">Source difference block containing diff items</param>
        /// <param name="type">Comparison method used when processing the lines into comparable words/lines</param>
        public TextBlockGroup(DifferencesBlock diffBlock, ComparisonMethodTypes type)
        {
            // Each diff's OldData becomes a base line and its NewData a compare line, in diff
            // order. A null side adds no line, so the two blocks can differ in length.
            mComparisionMethodType = type;
            List<LineComparable> baseList = new List<LineComparable>();
            List<LineComparable> compareList = new List<LineComparable>();
            foreach (ItemDiff itemDiff in diffBlock.Differences)
            {
                if (itemDiff.OldData != null)
                {
                    baseList.Add(GetLineFromDiffValue(itemDiff.OldData));
                }

                if (itemDiff.NewData != null)
                {
                    compareList.Add(GetLineFromDiffValue(itemDiff.NewData));
                }
            }

            // Block start lines come from the DifferencesBlock, not from the positions of the
            // individual ItemDiffs.
            mBaseData = new TextBlock(
                baseList.ToArray(),
                diffBlock.InitialBasePosition);
            mCompareData = new TextBlock(
                compareList.ToArray(),
                diffBlock.InitialComparePosition);
        }

        private LineComparable GetLineFromDiffValue(object diffValue)
        {
            IDiffLine textLine = diffValue as IDiffLine;
            if (textLine == null)
            {
                // Values that are not IDiffLine yield null.
                return null;
            }

            // Precalculated words are used only once. They are cleared from the TextLine here, so
            // a later group built from the same line splits it again.
            LineComparable linCmp = textLine.GetPrecalculatedWords();
            if (linCmp != null)
            {
                textLine.CleanPrecalculatedWords();
                return linCmp;
            }

            // The fallback always splits into words, never into characters.
            return new LineComparable(
                textLine.Content,
                mComparisionMethodType,
                false);
        }

        /// <summary>
        /// Comparison method used to analyze differences.
        /// </summary>
        private ComparisonMethodTypes mComparisionMethodType;

        /// <summary>
        /// Base (left) side text block.
        /// </summary>
        private TextBlock mBaseData;

        /// <summary>
        /// Compare (right) side text block.
        /// </summary>
        private TextBlock mCompareData;

        /// <summary>
        /// Gets the base (left) text block containing comparable lines.
        /// </summary>
        public TextBlock BaseTextBlock
        {
            get { return mBaseData; }
        }

        /// <summary>
        /// Gets the compare (right) text block containing comparable lines.
        /// </summary>
        public TextBlock CompareTextBlock
        {
            get { return mCompareData; }
        }
    }
}
