/*
 * Resolves branch info in a repository either by numeric branch id or by branch GUID.
 */
using System;
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public interface IBranchResolver
    {
        BranchInfo GetBranchInfo(
            RepositorySpec repSpec,
            long brId);

        BranchInfo GetBranchInfo(
            RepositorySpec repSpec,
            Guid brGuid);
    }
}
