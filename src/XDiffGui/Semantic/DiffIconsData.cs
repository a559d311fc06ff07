using Codice.CM.Client.Differences;

namespace XDiffGui.Semantic
{
    /// <summary>
    /// What the icons of a semantic diff were calculated with: the file extension (which picks
    /// the parser) and the comparison method.
    /// </summary>
    public class DiffIconsData
    {
        public string Extension { get; private set; }

        public ComparisonMethodTypes ComparisonMethod { get; private set; }

        public DiffIconsData(string extension, ComparisonMethodTypes comparisonMethod)
        {
            Extension = extension;
            ComparisonMethod = comparisonMethod;
        }
    }
}
