/*
 * Creates a secured path and returns its long id, updates it with an array of branch entries, and
 * deletes it. It also removes references to a branch by brId; update and delete take the info
 * object and a user SEID instead of a RepId.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    public interface ISecuredPathStore
    {
        long CreateSecuredPath(uint orgId, RepId repId, string path, string tag, long aclId, SEID owner);

        void UpdateSecuredPath(
            uint orgId, SecuredPathInfo securedPathInfo, SecuredPathBranchEntry[] securedPathBranchEntries, SEID user);

        void DeleteSecuredPath(uint orgId, SecuredPathInfo securedPathInfo, SEID user);

        void RemoveBranchReferences(uint orgId, RepId repId, long brId);
    }
}
