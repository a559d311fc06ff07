/*
 * Plain record that pairs a branch name with its parent branch id.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public sealed class BranchName
    {
        public string Name;
        public long ParentBranchId;
    }
}
