/*
 * Adapts PathHelper.IsSameName to INameComparer, so name equality follows the current case rules.
 */
using Codice.CM.Common.Tree;

namespace Codice.Client.Common
{
    public class NameComparer : INameComparer
    {
        public bool IsSameName(string nameA, string nameB)
        {
            return PathHelper.IsSameName(nameA, nameB);
        }
    }
}
