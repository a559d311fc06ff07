/*
 * Reads and writes a content-encoding string as an attribute on a repository revision. Both
 * directions are delegated to AttributeOperations with the same fixed GUID, so Get addresses the
 * attribute that Store wrote.
 */
using System;

using Codice.CM.Common;
using PlasticPipe.Server;

namespace WebAdmin.StorageApi.Controllers
{
    static class ContentEncodingAttribute
    {
        internal static string Get(
            string organization,
            RepId repId,
            int revId,
            SEID user,
            PlasticMethodCall methodCall)
        {
            // The lookup passes only the GUID and not the name, so reads depend on the GUID alone.
            return AttributeOperations.GetAttributeValue(
                organization, repId, ContentEncodingGuid, revId, user, methodCall);
        }

        internal static void Store(
            string organization,
            RepId repId,
            int newRevId,
            string contentEnconding,
            SEID user,
            PlasticMethodCall methodCall)
        {
            AttributeOperations.StoreAttributeValue(
                organization,
                repId,
                ContentEncodingName,
                ContentEncodingGuid,
                newRevId,
                contentEnconding,
                user,
                methodCall);
        }

        /// <summary>
        /// Get and Store must pass this same GUID for a read to target the attribute a write used.
        /// </summary>
        static readonly Guid ContentEncodingGuid
            = new Guid("A2F9C4DE-3B17-4E95-AD5B-6F8BFB2A1E92");

        const string ContentEncodingName = "@ContentEncoding";
    }
}
