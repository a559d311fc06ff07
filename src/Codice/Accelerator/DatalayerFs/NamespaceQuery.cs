/*
 * Resolves a namespace name to its id for an organization, entirely through the shared namespace
 * cache.
 */
using System;
using Codice.Accelerator.Data;
using Codice.Accelerator.DatalayerFs.Caches;

namespace Codice.Accelerator.DatalayerFs
{
    internal class NamespaceQuery : INamespaceQuery
    {
        /// <summary>
        /// Returns false and leaves the result to the cache when the name is not known for that
        /// organization.
        /// </summary>
        bool INamespaceQuery.TryGetNamespaceId(UInt32 orgId, string namespaceName, out UInt32 namespaceId)
        {
            return mNamespaceCache.TryGetId(orgId, namespaceName, out namespaceId);
        }

        internal NamespaceQuery(NamespaceCache namespaceCache)
        {
            mNamespaceCache = namespaceCache;
        }

        private readonly NamespaceCache mNamespaceCache;
    }
}
