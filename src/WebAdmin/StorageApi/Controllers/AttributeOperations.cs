/*
 * Reads and writes attribute values attached to a repository object, scoped to one organization.
 * Each entry point first turns the organization name into its numeric id, then runs a worker
 * inside AuthenticatedCall.RunForOrganization with the caller's user and method call. Reads go
 * through DataQueryFactory and writes through DataStoreFactory.
 */
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using PlasticPipe.Server;
using System;
using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.StorageApi.Controllers
{
    internal static class AttributeOperations
    {
        internal static string GetAttributeValue(
            string organization,
            RepId repId,
            Guid guid,
            long srcObjId,
            SEID user,
            PlasticMethodCall methodCall)
        {
            // The id is resolved before the authenticated wrapper runs, and the delegate captures
            // it.
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);

            return AuthenticatedCall.RunForOrganization(
                organization, user, methodCall,
                delegate ()
                {
                    return DoGetAttributeValue(orgId, repId, guid, srcObjId);
                }, false);
        }

        internal static void StoreAttributeValue(
            string organization,
            RepId repId,
            string attributeName,
            Guid attributeGuid,
            long srcObjId,
            string value,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);

            AuthenticatedCall.RunForOrganization(
                organization, user, methodCall,
                delegate ()
                {
                    DoStoreAttributeValue(
                        orgId, repId, attributeName,
                        attributeGuid, srcObjId, value, user);

                    return;
                }, false);
        }

        /// <summary>
        /// Looks up the attribute's internal id from its guid, using a call that may create the
        /// attribute under attributeName, then creates or updates the value for srcObjId with the
        /// current full timestamp. It has no organization wrapper of its own, so callers pass an
        /// orgId they have already resolved.
        /// </summary>
        internal static void DoStoreAttributeValue(
            uint orgId,
            RepId repId,
            string attributeName,
            Guid attributeGuid,
            long srcObjId,
            string value,
            SEID user)
        {
            var attributeId = DataStoreFactory.Get()
                .GetInternalAttributeIdFromGuidOrCreateNew(
                    orgId, repId, attributeName, attributeGuid, user);

            DataStoreFactory.Get().CreateOrUpdateValueForAttributeRealization(
                orgId, repId, attributeId, srcObjId, value, user, SystemDateTime.GetFullTimestamp());
        }

        static string DoGetAttributeValue(uint orgId, RepId repId,
            Guid guid, long srcObjId)
        {
            var attributeId = DataQueryFactory.Get()
                .GetAttributeIdFromGuid(orgId, repId, guid);

            // An id of -1 ends the read with null, and no value lookup is made.
            if (attributeId == -1)
                return null;

            return DataQueryFactory.Get()
                .FindAttributeRealizationValueForObject(orgId,
                    repId, attributeId, srcObjId);
        }
    }
}
