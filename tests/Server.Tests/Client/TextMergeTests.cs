/*
 * Checks the line-based three-way merge and two-way diff on small texts written to files in a
 * per-test temp folder. Merge writes base, source and destination under fixed names and reads the
 * result only on success; on a conflict it also checks that no result file was left. Load writes
 * each text under a new GUID name, so several loads in one test never overwrite each other.
 */
using System;
using System.IO;

using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Merge;
using Xunit;

namespace Server.Tests.Client
{
    public class TextMergeTests : IDisposable
    {
        public TextMergeTests()
        {
            Directory.CreateDirectory(mDir);
        }

        public void Dispose()
        {
            Directory.Delete(mDir, true);
        }

        [Fact]
        public void ThreeWayMergeJoinsChangesOfBothSides()
        {
            // Source replaces b and appends f; destination prepends x and replaces d; no line is
            // touched by both, so the result carries all four edits.
            string result = Merge("a\nb\nc\nd\ne\n", "a\nB\nc\nd\ne\nf\n", "x\na\nb\nc\nD\ne\n");

            Assert.Equal("x\na\nB\nc\nD\ne\nf\n", result);
        }

        [Fact]
        public void ThreeWayMergeWithAConflictWritesNothing()
        {
            // Both sides replace the same line b with different text, so neither can be chosen.
            string result = Merge("a\nb\nc\n", "a\nB\nc\n", "a\nZ\nc\n");

            Assert.Null(result);
        }

        [Fact]
        public void DiffIgnoringEolFindsNoDifferenceBetweenLfAndCrLf()
        {
            TextFile lf = Load("a\nb\nc\n", ComparisonMethodTypes.IgnoreEol);
            TextFile crlf = Load("a\r\nb\r\nc\r\n", ComparisonMethodTypes.IgnoreEol);

            Assert.Equal(0, FileDiff.CalculateDifferences(lf, crlf).Count);

            TextFile exactLf = Load("a\nb\nc\n", ComparisonMethodTypes.NotIgnore);
            TextFile exactCrlf = Load("a\r\nb\r\nc\r\n", ComparisonMethodTypes.NotIgnore);

            DiffCollection diffs = FileDiff.CalculateDifferences(exactLf, exactCrlf);
            // Without ignoring line endings, each of the three lines differs only in its ending,
            // giving three differences, the first a replacement.
            Assert.Equal(3, diffs.Count);
            Assert.Equal(DifferenceType.Replaced, diffs[0].DiffType);
        }

        [Fact]
        public void DiffGivesOneBasedPositionsOfAddedAndRemovedLines()
        {
            TextFile baseFile = Load("a\nb\nc\n", ComparisonMethodTypes.NotIgnore);
            TextFile compareFile = Load("a\nc\nd\n", ComparisonMethodTypes.NotIgnore);

            DiffCollection diffs = FileDiff.CalculateDifferences(baseFile, compareFile);

            Assert.Equal(2, diffs.Count);
            Assert.Equal(DifferenceType.Removed, diffs[0].DiffType);
            Assert.Equal(2, diffs[0].BasePosition);
            Assert.Equal(DifferenceType.Added, diffs[1].DiffType);
            Assert.Equal(3, diffs[1].ComparePosition);
        }

        string Merge(string baseText, string srcText, string dstText)
        {
            string basePath = Write("base", baseText);
            string srcPath = Write("src", srcText);
            string dstPath = Write("dst", dstText);
            string resultPath = Path.Combine(mDir, "result");

            if (!Automatic3WayMerge.Merge(
                    basePath, srcPath, dstPath, resultPath, ComparisonMethodTypes.NotIgnore))
            {
                Assert.False(File.Exists(resultPath));
                return null;
            }

            return File.ReadAllText(resultPath);
        }

        TextFile Load(string text, ComparisonMethodTypes comparisonMethod)
        {
            return new TextFile(Write(Guid.NewGuid().ToString(), text), comparisonMethod, null);
        }

        string Write(string name, string text)
        {
            string path = Path.Combine(mDir, name);
            File.WriteAllText(path, text);
            return path;
        }

        readonly string mDir = Path.Combine(Path.GetTempPath(), "textmerge-" + Guid.NewGuid());
    }
}
