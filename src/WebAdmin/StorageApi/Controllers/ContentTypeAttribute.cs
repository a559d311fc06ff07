/*
 * Stores a content-type string against a revision under a fixed name and GUID through
 * AttributeOperations. Get reads it back for a given revision using only that GUID.
 */
using System;

using Codice.CM.Common;
using PlasticPipe.Server;

namespace WebAdmin.StorageApi.Controllers
{
    static class ContentTypeAttribute
    {
        internal static string Get(
            string organization,
            RepId repId,
            int revId,
            SEID user,
            PlasticMethodCall methodCall)
        {
            return AttributeOperations.GetAttributeValue(
                organization, repId, ContentTypeGuid, revId, user, methodCall);
        }

        internal static void Store(
            string organization,
            RepId repId,
            int newRevId,
            string contentEnconding,
            SEID user,
            PlasticMethodCall methodCall)
        {
            // The name and the GUID are both supplied on write, while Get supplies only the GUID.
            AttributeOperations.StoreAttributeValue(
                organization,
                repId,
                ContentTypeName,
                ContentTypeGuid,
                newRevId,
                contentEnconding,
                user,
                methodCall);
        }

        /// <summary>
        /// Get also passes this value, so keeping it fixed across writes and reads lets Get reach
        /// what Store wrote.
        /// </summary>
        static readonly Guid ContentTypeGuid
            = new Guid("F3A87C7E-09A5-4A7C-8E42-7FBFD7D9E2C4");

        const string ContentTypeName = "@ContentType";
    }
}
