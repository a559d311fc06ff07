/*
 * Saves a purge request for one repository under a caller-chosen purge Guid, then runs or deletes
 * it by that Guid. Both of those calls return a bool result flag.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Purge;

namespace Codice.CM.Data
{
    public interface IPurgeStore
    {
        void SavePurgeRequest(uint orgId, RepId repId, Guid purgeId,
            List<PurgeFileTypeRequest> fileTypes, SEID owner);

        bool TryDeletePurge(uint orgId, Guid purgeId);

        bool RunPurgeRequest(uint orgId, Guid purgeId, DateTime utcTimeStamp);
    }
}
