/*
 * Contract for computing diff icon conflict info from one Difference.
 */
using Codice.CM.SemanticMerge;
using Codice.CM.Common.Merge;

namespace XDiffGui.Semantic
{
    public interface IDiffIconConflictInfoCalculator
    {
        DiffIconConflictInfo GetConflictInfo(Difference diff);
    }
}
