/*
 * Runs a find query against one repository and returns the queried object type with its rows. The
 * query string is normalized and parsed, then resolved with spec and SEID resolvers bound to the
 * organization, repository, session and method call. The server item handler then executes it
 * under AuthenticatedCall. Changeset and marker results arrive wrapped and are unwrapped, so each
 * non-null Result holds a plain IList.
 */
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;
using Codice.Client.BaseCommands.Find;
using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Find;
using WebAdmin.WebApi.Controllers.Queries;

using FindSeidResolver = WebAdmin.WebApi.Controllers.Find.FindSeidResolver;

namespace WebAdmin.WebApi.Controllers
{
    internal static class FindControl
    {
        internal static Result Find(
            uint orgId,
            RepId repId,
            string repName,
            string queryStr,
            string customDateFormat,
            SEID seid,
            PlasticMethodCall methodCall
            )
        {
            // The 'find ' prefix is added only when missing, so "branch where name='x'" and "find
            // branch where name='x'" parse the same.
            if (!queryStr.StartsWith("find "))
                queryStr = "find " + queryStr;

            var query = FindQueryParser.Parse(queryStr, customDateFormat, null);

            // The organization's full server string feeds the spec generator together with the
            // repository name.
            string server = ServerSettings.Get().GetFullServerForOrganization(orgId);

            FindSpecGenerator specGen = new FindSpecGenerator(repName, server);
            FindSpecResolver specResolver = new FindSpecResolver(orgId, repId, Constants.IMPLICIT_TRANSACTION,
                seid, methodCall);
            FindSeidResolver seidResolver = new FindSeidResolver(orgId, seid, methodCall);

            // Resolution runs on the parsed query before ExecuteSimpleQuery, since that same query
            // object is then sent to the handler.
            QuerySemanticManager.DoResolutionBasedInRepositoryInfo(
                query, queryStr, specGen, specResolver, seidResolver, null);

            object queryResult = AuthenticatedCall.Run<object>(
                seid,
                methodCall,
                () => GetItemHandler().ExecuteSimpleQuery(
                    orgId,
                    repId,
                    query,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName));

            // A null handler result yields a null Result rather than an empty list.
            if (queryResult == null)
                return null;

            // These wrapper types carry their rows in Data. Any other object type must already
            // come back as an IList, or the cast below throws.
            if (query.ObjectType == EnumQueryObjectType.Changeset)
                queryResult = ((ChangesetExtendedInfoArray)queryResult).Data;

            if (query.ObjectType == EnumQueryObjectType.Marker)
                queryResult = ((MarkerExtendedInfoArray)queryResult).Data;

            return new Result(query.ObjectType, (IList)queryResult);
        }

        static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)
                ServiceGarage.
                    Get().FindExternalService("ItemHandler");
        }

        /// <summary>
        /// Pairs the query's object type with its rows, so callers know how to read each element of
        /// QueryResult.
        /// </summary>
        internal class Result
        {
            internal readonly EnumQueryObjectType Type;
            internal readonly IList QueryResult;

            internal Result(EnumQueryObjectType type, IList result)
            {
                Type = type;
                QueryResult = result;
            }
        }
    }
}
