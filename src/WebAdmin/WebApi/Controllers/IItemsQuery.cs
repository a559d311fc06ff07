/*
 * Declares item operations of a repository: a lookup by name, type and path, a multi-term search,
 * a count, and an update that takes a comment and an object id. Each member takes the caller's
 * SEID and the PlasticMethodCall of the request.
 */
using Codice.CM.Common;

using PlasticPipe.Server;

using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    public interface IItemsQuery
    {
        /// <summary>
        /// childrenOffset and childrenLimit page the children of the returned item; includeLocks
        /// asks for lock data.
        /// </summary>
        ItemModel Get(
            string organization,
            string repoName,
            RepId repId,
            string name,
            string type,
            string path,
            SEID seid,
            PlasticMethodCall methodCall,
            int childrenOffset,
            int childrenLimit,
            bool includeLocks);

        (ItemModel[] List, int Total)[] Search(
            string organization,
            string repoName,
            RepId repId,
            string name,
            string type,
            string path,
            string[] searchTerms,
            int offset,
            int limit,
            SEID seid,
            PlasticMethodCall methodCall,
            int childrenOffset,
            int childrenLimit,
            bool includeLocks);

        /// <summary>
        /// Returns an ItemCountModel; recursive is passed as given.
        /// </summary>
        ItemCountModel Count(
            string organization,
            string repoName,
            RepId repId,
            string name,
            string type,
            string path,
            bool recursive,
            SEID seid,
            PlasticMethodCall methodCall);

        /// <summary>
        /// Takes no repoName, unlike the other members, only the RepId and the object id.
        /// </summary>
        void UpdateObject(
            string organization,
            RepId repId,
            string comment,
            long id,
            SEID seid,
            PlasticMethodCall methodCall);
    }
}
