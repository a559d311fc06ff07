/*
 * Runs the text diff on two in-memory texts and turns it into drawing information. The tests check
 * the colored regions on each side, the row-to-line mapping between the two panes and the
 * word-level region inside a changed line. Draw chains the calls in the order they depend on: the
 * differences, then the blocks built from them, then the drawing info.
 */
using System;

using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Graphic;
using Codice.CM.Common;
using Xunit;

namespace Server.Tests.Client
{
    public class DiffDrawingTests
    {
        [Fact]
        public void AnInsertedLineIsPaintedOnTheRightAndPaddedOnTheLeft()
        {
            DiffDrawingInfo info = Draw("a\nb\nc\n", "a\nX\nb\nc\n");

            ColorTextRegion left = Assert.Single(info.DiffRegions.Left);
            ColorTextRegion right = Assert.Single(info.DiffRegions.Right);
            Assert.Equal(1, right.InitialLine);
            Assert.Equal(1, right.EndLine);
            Assert.Equal(1, left.InitialLine);
            Assert.Equal(0, left.EndLine);

            // Each entry is a drawn row and the line shown there on that side; row 1 holds X, so
            // the left has no line there and gets -1, while the right maps one-to-one.
            Assert.Equal(new[] { 0, -1, 1, 2 }, info.Mapping.Left);
            Assert.Equal(new[] { 0, 1, 2, 3 }, info.Mapping.Right);
        }

        [Fact]
        public void AReplacedLineMarksTheChangedWord()
        {
            DiffDrawingInfo info = Draw("int a = 1;\n", "int a = 2;\n");

            Assert.Single(info.DiffRegions.Left);
            ColorInsideLineTextRegion changed = Assert.Single(info.InsideLineRegions.Right[0]);
            // Columns are zero-based: in "int a = 2;" the differing digit is the ninth character,
            // index 8.
            Assert.Equal(8, changed.InitialColumn);
        }

        static DiffDrawingInfo Draw(string leftText, string rightText)
        {
            IDiffComparable left = new DiffComparableContent(
                DiffContent.Build(leftText), ComparisonMethodTypes.NotIgnore);
            IDiffComparable right = new DiffComparableContent(
                DiffContent.Build(rightText), ComparisonMethodTypes.NotIgnore);

            DiffCollection diff = TextDiffInfoCalculator.CalculateDifferences(
                left, right, ComparisonMethodTypes.NotIgnore);

            ArgbColor color = new ArgbColor(255, 0, 0);
            return TextDiffInfoCalculator.GenerateDrawingInfo(
                TextDiffInfoCalculator.GenerateDifferencesBlock(diff), left, right, color, color);
        }
    }
}
