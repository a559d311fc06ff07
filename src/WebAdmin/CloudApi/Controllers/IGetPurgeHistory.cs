/*
 * Reads an organization's purge history for a user; start and limit are nullable, so either may be
 * omitted.
 */
#nullable enable

using Codice.CM.Common;
using PlasticPipe.Server;
using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IGetPurgeHistory
    {
        PurgeHistoryResponse Get(string organization, int? start, int? limit, SEID user, PlasticMethodCall methodCall);
    }
}
