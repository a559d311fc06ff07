using System;

using Codice.CM.Common;
using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.Controllers
{
    /// <summary>
    /// Finds a revision of the repository by its GUID.
    /// </summary>
    public static class GetRevisionInfoFromGuid
    {
        public static RevisionInfo Get(
            string organization,
            RepId repId,
            Guid revisionGuid,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            return ObjectFinder.FindRevision(organization, repId, revisionGuid, seid, methodCall);
        }
    }
}
