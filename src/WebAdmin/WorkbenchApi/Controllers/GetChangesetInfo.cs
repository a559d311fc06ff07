/*
 * Fetches a changeset of a repository by its GUID, passing every argument straight to
 * ObjectFinder.FindChangeset with no check or conversion here.
 */
using System;

using Codice.CM.Common;

using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class GetChangesetInfo
    {
        internal static ChangesetInfo Get(
            string organization,
            RepId repId,
            Guid csGuid,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            return ObjectFinder.FindChangeset(
                organization,
                repId,
                csGuid,
                seid,
                methodCall);
        }
    }
}
