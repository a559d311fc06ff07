using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    /// <summary>
    /// Counts how many parent levels of two nodes have the same name, walking up from the
    /// direct parents and stopping at the first difference, at a root or at maxLvls.
    /// </summary>
    internal static class MatchedParentNameLvlsCalculator
    {
        internal static int GetMatchedParentNameLvls(
            TreeChangedNode first, TreeChangedNode second, int maxLvls)
        {
            int result = 0;

            TreeChangedNode firstParent = first.Parent;
            TreeChangedNode secondParent = second.Parent;

            while (result < maxLvls && firstParent != null && secondParent != null)
            {
                if (firstParent.Name != secondParent.Name)
                    break;

                result++;

                firstParent = firstParent.Parent;
                secondParent = secondParent.Parent;
            }

            return result;
        }
    }
}
