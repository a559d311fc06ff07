/*
 * Fetches the report of one purge, identified by organization name and purge Guid, for a user.
 */
#nullable enable

using System;

using Codice.CM.Common;
using PlasticPipe.Server;
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IGetPurgeReport
    {
        PurgeReportResponse Get(string organization, Guid purgeId, SEID user, PlasticMethodCall methodCall);
    }
}
