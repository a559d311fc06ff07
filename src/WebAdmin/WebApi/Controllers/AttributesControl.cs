/*
 * Wraps the server attribute handler for the web API. It resolves attributes by id or name, turns
 * a branch, label or changeset name into an object id, and reads, sets or creates attribute
 * values. Each operation fetches the handler from ServiceGarage and runs its call through
 * AuthenticatedCall with the caller's SEID and PlasticMethodCall. Lookups that miss return the
 * sentinel -1, so callers such as GetAttributeId and GetObjectId must check for it before using an
 * id. The two attribute-info lookups log and swallow exceptions and return null, while the value
 * and creation methods let exceptions reach the caller.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils;
using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Requests;

namespace WebAdmin.WebApi.Controllers
{
    internal static class AttributesControl
    {
        /// <summary>
        /// Looks up an attribute by numeric id inside the named organization. Any failure,
        /// including the organization name-to-id resolution, is logged and turned into a null
        /// result, so a caller cannot tell a missing attribute from an error.
        /// </summary>
        internal static AttributeInfo GetAttributeById(
            string organization,
            RepId repId,
            long attributeId,
            SEID seid,
            PlasticMethodCall methodCall
            )
        {
            try
            {
                return AuthenticatedCall.RunForOrganization(
                    organization,
                    seid,
                    methodCall,
                    () =>
                    {
                        // The organization name is resolved inside the lambda, so this resolution
                        // only happens when RunForOrganization invokes it, and its exceptions land
                        // in the catch below.
                        uint orgId = Organizations.GetOrganizationIdFromName(
                            Organizations.GetIfConfigured(), organization);

                        return GetAttributeHandler().GetAttributeInfo(
                            orgId,
                            repId,
                            attributeId,
                            Constants.IMPLICIT_TRANSACTION,
                            seid,
                            CmEnvironment.MachineName);
                    },
                    false);
            }
            catch (Exception ex)
            {
                // The error line carries only the exception message; the stack trace is written at
                // debug level, so it shows only when that level is enabled.
                mLog.ErrorFormat(
                    "Unable to retrieve attribute {0} for repository {1} with seid '{2}': {3}",
                    attributeId,
                    repId,
                    seid,
                    ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Same flow as GetAttributeById but keyed by attribute name; GetAttributeId builds on this
        /// method.
        /// </summary>
        internal static AttributeInfo GetAttribute(
            string organization,
            RepId repId,
            string attributeName,
            SEID seid,
            PlasticMethodCall methodCall
            )
        {
            try
            {
                return AuthenticatedCall.RunForOrganization(
                    organization,
                    seid,
                    methodCall,
                    () =>
                    {
                        uint orgId = Organizations.GetOrganizationIdFromName(
                            Organizations.GetIfConfigured(), organization);

                        return GetAttributeHandler().GetAttributeInfoByName(
                            orgId,
                            repId,
                            attributeName,
                            Constants.IMPLICIT_TRANSACTION,
                            seid,
                            CmEnvironment.MachineName);
                    },
                    false);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to retrieve attribute {0} for repository {1} with seid '{2}': {3}",
                    attributeName,
                    repId,
                    seid,
                    ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Reduces GetAttribute to an id, passing an empty organization name. A null result,
        /// whether from a missing attribute or a logged exception, becomes NOT_FOUND_ID (-1).
        /// </summary>
        internal static long GetAttributeId(
            RepId repId,
            string attributeName,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            AttributeInfo attrInfo = GetAttribute(string.Empty, repId, attributeName, seid, methodCall);
            if (attrInfo == null)
                return NOT_FOUND_ID;

            return attrInfo.Id;
        }

        /// <summary>
        /// Dispatches on the target type to the matching finder. Each branch returns NOT_FOUND_ID
        /// when nothing matches, and any other enum value throws, so callers must handle both the
        /// -1 sentinel and an exception.
        /// </summary>
        internal static long GetObjectId(
            RepId repId,
            AttributeTargetType objectType,
            string objectName,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            switch (objectType)
            {
                case AttributeTargetType.Branch:
                    return GetBranchId(repId, objectName, seid, methodCall);
                case AttributeTargetType.Label:
                    return GetLabelId(repId, objectName, seid, methodCall);
                case AttributeTargetType.Changeset:
                    return GetChangesetObjId(repId, objectName, seid, methodCall);
                default:
                    throw new Exception(string.Format("Not supported type {0}", objectType));
            }
        }

        internal static string GetAttributeValueForObject(
            RepId repId,
            string attributeName,
            long objId,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // The org id is passed as 0 and the single object id is wrapped in a one-element
            // array, so only the first returned entry is read.
            var retrievedValuees =  AuthenticatedCall.Run(
                seid,
                methodCall,
                () => GetAttributeHandler().GetAttributeRealizationForObjects(
                    0u,
                    repId,
                    attributeName,
                    new long[] { objId },
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName));

            // A null list, an empty list and a null first entry all yield an empty string, so an
            // unset attribute reads the same as one set to an empty value.
            if (retrievedValuees == null || retrievedValuees.Count == 0)
                return string.Empty;

            if (retrievedValuees[0] == null)
                return string.Empty;

            return retrievedValuees[0].Value;
        }

        /// <summary>
        /// Sets one value on one object. The handler takes parallel arrays, so objId and value are
        /// paired by their shared position 0; nothing is returned and handler exceptions propagate.
        /// </summary>
        internal static void SetAttributeValueForObject(
            RepId repId,
            long attId,
            long objId,
            string value,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            AuthenticatedCall.Run(
                seid,
                methodCall,
                () => GetAttributeHandler().AddAttributesToObjects(
                    0u,
                    repId,
                    attId,
                    new long[] { objId },
                    new string[] { value },
                    seid,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName));
        }

        /// <summary>
        /// Creates an attribute from the request's name and comment. A null return from the handler
        /// gives false, and exceptions propagate to the controller.
        /// </summary>
        internal static bool CreateAttribute(
            RepId repId,
            CreateAttributeRequest request,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            AttributeInfo createdAttrInfo = AuthenticatedCall.Run(
                seid,
                methodCall,
                () => GetAttributeHandler().CreateAttribute(0u,
                    repId,
                    new AttributeInfo() { Name = request.Name, Comment = request.Comment },
                    seid,
                    Constants.IMPLICIT_TRANSACTION,
                    seid,
                    CmEnvironment.MachineName));

            // string.Equals here is case-sensitive: a request named 'status' succeeds only if the
            // returned Name is exactly 'status', while 'Status' gives false.
            return createdAttrInfo != null && createdAttrInfo.Name.Equals(request.Name);
        }

        /// <summary>
        /// Converts a found branch to its Id, or to NOT_FOUND_ID when ObjectFinder returns null.
        /// </summary>
        static long GetBranchId(
            RepId repId,
            string objectName,
            SEID seid,
            PlasticMethodCall methodCall
            )
        {
            BranchInfo findResult = ObjectFinder.FindBranch(repId, objectName, seid, methodCall);

            if (findResult == null)
                return NOT_FOUND_ID;

            return findResult.Id;
        }

        /// <summary>
        /// Same pattern as GetBranchId, for labels found as MarkerInfo.
        /// </summary>
        static long GetLabelId(
            RepId repId,
            string objectName,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            MarkerInfo findResult = ObjectFinder.FindLabel(repId, objectName, seid, methodCall);

            if (findResult == null)
                return NOT_FOUND_ID;

            return findResult.Id;
        }

        static long GetChangesetObjId(
            RepId repId, string objectName, SEID seid, PlasticMethodCall methodCall)
        {
            // Changeset targets are given by number, so the name must parse as a long. '42' is
            // looked up as changeset 42, while 'cs:42' or 'abc' fails to parse and returns
            // NOT_FOUND_ID without any server call.
            if (!long.TryParse(objectName, out long item))
                return NOT_FOUND_ID;

            ChangesetInfo findResult = ObjectFinder.FindChangeset(repId, item, seid, methodCall);

            if (findResult == null)
                return NOT_FOUND_ID;

            // The result is the Id read from the found ChangesetInfo, not the parsed number
            // itself.
            return findResult.Id;
        }

        /// <summary>
        /// Fetches the attribute handler by service name on each call and casts it; a registered
        /// service of another type makes the cast throw InvalidCastException.
        /// </summary>
        static Codice.CM.Interfaces.IServerAttributeHandler GetAttributeHandler()
        {
            return (Codice.CM.Interfaces.IServerAttributeHandler)
                Codice.CM.Server.ServiceGarage.
                    Get().FindExternalService("AttributeHandler");
        }

        /// <summary>
        /// Sentinel for a miss. AttributesController compares results against its own NOT_FOUND
        /// constant, so the two must keep the same value, -1.
        /// </summary>
        const long NOT_FOUND_ID = -1L;

        /// <summary>
        /// Logger used only by the two attribute-info lookups in this class.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("webui");
    }
}
