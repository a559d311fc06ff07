using System;

using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Graphic;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Client.Common.Specs.Generators;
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

            Assert.Equal(new[] { 0, -1, 1, 2 }, info.Mapping.Left);
            Assert.Equal(new[] { 0, 1, 2, 3 }, info.Mapping.Right);
        }

        [Fact]
        public void AReplacedLineMarksTheChangedWord()
        {
            DiffDrawingInfo info = Draw("int a = 1;\n", "int a = 2;\n");

            Assert.Single(info.DiffRegions.Left);
            ColorInsideLineTextRegion changed = Assert.Single(info.InsideLineRegions.Right[0]);
            Assert.Equal(8, changed.InitialColumn);
        }

        [Fact]
        public void SpecsAreParsedIntoTheirKinds()
        {
            Guid guid = Guid.NewGuid();

            BranchGuidSpec byGuid = Assert.IsType<BranchGuidSpec>(
                BranchSpecGenerator.Gen(true, "br:brguid:" + guid, null, null, null));
            Assert.Equal(guid, byGuid.brGuid);

            BranchNameSpec byName = Assert.IsType<BranchNameSpec>(
                BranchSpecGenerator.Gen(true, "br:main", null, null, null));
            Assert.Equal("/main", byName.brName);

            Assert.Equal(12, ChangesetSpecGenerator.Gen(true, "cs:12", null, null, null).csNumber);
            Assert.Equal(5, ShelveSpecGenerator.Gen(true, "sh:5", null, null, null).shNumber);
            Assert.Null(ShelveSpecGenerator.Gen(true, "sh:5x", null, null, null));
        }

        [Fact]
        public void ExternalDataInfoRoundTripsAndTellsPurgedData()
        {
            Guid volume = Guid.NewGuid();
            byte[] data = ExternalDataInfo.Create(volume, "backup", "vol", new RepId(3), 42).ToByteArray();

            ExternalDataInfo info = ExternalDataInfo.FromByteArray(data);
            Assert.Equal(volume, info.Volume);
            Assert.Equal("backup", info.Comment);
            Assert.False(info.IsPurgedData);
            Assert.Equal("vol.3.42.1", info.GetFileName(1));

            byte[] purged = ExternalDataInfo.Create(
                ExternalDataInfo.PURGE_VOLUME, string.Empty, string.Empty, new RepId(3), 0).ToByteArray();
            Assert.True(ExternalDataInfo.IsPurgedExternalData(purged, purged.Length));
            Assert.Null(ExternalDataInfo.FromByteArray(new byte[] { 1, 2, 3 }));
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
