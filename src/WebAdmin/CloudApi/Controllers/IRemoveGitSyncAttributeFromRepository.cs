/*
 * Contract for removing the Git sync attribute from one repository, given organization and
 * repository GUID.
 */
using System;
using Codice.CM.Common;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IRemoveGitSyncAttributeFromRepository
    {
        void Remove(
            string organization,
            Guid repoGuid);
    }
}
