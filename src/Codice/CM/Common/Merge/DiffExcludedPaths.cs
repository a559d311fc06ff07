using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// Paths left out of both trees before a diff: paths relative to the repository root, and
    /// paths relative to every Unity project root found in the tree. Names are compared with
    /// Comparison.
    /// </summary>
    [Serializable]
    public class DiffExcludedPaths
    {
        public DiffExcludedPaths(
            IReadOnlyList<string> relativeToRoot,
            IReadOnlyList<string> relativeToUnityProjectRoots,
            StringComparison comparison)
        {
            RelativeToRoot = relativeToRoot ?? Array.Empty<string>();
            RelativeToUnityProjectRoots = relativeToUnityProjectRoots ?? Array.Empty<string>();
            Comparison = comparison;
        }

        public IReadOnlyList<string> RelativeToRoot { get; }

        public IReadOnlyList<string> RelativeToUnityProjectRoots { get; }

        public StringComparison Comparison { get; }
    }
}
