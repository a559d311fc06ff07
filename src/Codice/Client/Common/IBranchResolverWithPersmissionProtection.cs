/*
 * Resolves branch info by id under permission protection for a given repository spec.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public interface IBranchResolverWithPersmissionProtection
    {
        BranchInfo GetBranchInfoWithPermissionProtection(
                Codice.CM.Common.RepositorySpec repSpec, long brId);
    }
}
