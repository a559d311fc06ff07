/*
 * Declares xlink reads in a repository: the data at a path in one changeset as a Stream, and the
 * list of xlinks in a changeset's tree.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

using PlasticPipe.Server;

namespace WebAdmin.WebApi.Controllers
{
    public interface IXlinkQuery
    {
        Stream GetXlinkData(string organization, RepId repId, int csetId, string path, SEID seid, PlasticMethodCall methodCall);

        List<Xlink> GetXlinksInTree(
            string orgName,
            RepId targetRepId,
            int requestChangeset,
            SEID user,
            PlasticMethodCall? methodCall);
    }
}
