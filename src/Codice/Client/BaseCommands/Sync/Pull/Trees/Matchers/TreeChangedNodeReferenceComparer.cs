using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    /// <summary>
    /// Compares nodes by identity, so two distinct nodes that look alike stay separate keys.
    /// </summary>
    internal sealed class TreeChangedNodeReferenceComparer : IEqualityComparer<TreeChangedNode>
    {
        internal static readonly TreeChangedNodeReferenceComparer Default =
            new TreeChangedNodeReferenceComparer();

        public bool Equals(TreeChangedNode x, TreeChangedNode y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(TreeChangedNode obj)
        {
            return RuntimeHelpers.GetHashCode(obj);
        }
    }
}
