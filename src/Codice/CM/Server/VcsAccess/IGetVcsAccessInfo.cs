/*
 * Looks up VCS access info by organization id, project GUID and connection GUID.
 */
using System;

namespace Codice.CM.Server.VcsAccess
{
    internal interface IGetVcsAccessInfo
    {
        VcsAccessInfo GetAccessInfo(string organizationId, Guid projectId, Guid connectionId);
    }
}
