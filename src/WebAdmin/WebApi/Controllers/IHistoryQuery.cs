/*
 * Declares the history lookup of one path in a repository for a changeset number, returned as a
 * sequence of HistoryModel.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using PlasticPipe.Server;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// One member, taking the caller's SEID and method call like the other queries.
    /// </summary>
    public interface IHistoryQuery
    {
        IEnumerable<HistoryModel> Get(
            string organization,
            RepId repId,
            int changesetId,
            string path,
            SEID seid,
            PlasticMethodCall methodCall);
    }
}
