/*
 * Converts server strings between two cloud naming forms: the Unity organization slug that users
 * type and the genesis organization id used for connections. Lookups check the UnityOrgCache of
 * the shared CmConnection first. Only slug-to-id conversion falls back to an IUnityOrgResolver,
 * and it stores the answer in the cache. Strings that are not in the matching cloud form are
 * passed through unchanged.
 */
using Codice.CM.Common;
using Codice.Client.Common;

using PlasticPipe;

namespace Codice.Client.Common
{
    public static class ResolveServer
    {
        public static string FromUserInput(
            string server,
            IUnityOrgResolver unityOrgResolver)
        {
            if (string.IsNullOrEmpty(server))
                return server;

            string unitySlug;
            // Servers that do not carry a Unity slug are returned untouched; only those that do
            // are rebuilt as a "cloud" name around the resolved id.
            if (!CloudServer.TryGetUnitySlug(server, out unitySlug))
                return server;

            string genesisOrgId = GetIdFromSlug(
                unitySlug,
                CmConnection.Get().UnityOrgCache,
                unityOrgResolver);

            return CloudServer.BuildFullyQualifiedName(genesisOrgId, "cloud");
        }

        public static string FromUserInputForcingCredentials(
            string server,
            string username,
            string tokenOrPassword,
            IUnityOrgResolver unityOrgResolver)
        {
            if (string.IsNullOrEmpty(server))
                return server;

            string unitySlug;
            if (!CloudServer.TryGetUnitySlug(server, out unitySlug))
                return server;

            string genesisOrgId = GetIdFromSlugForcingCredentials(
                unitySlug,
                username,
                tokenOrPassword,
                CmConnection.Get().UnityOrgCache,
                unityOrgResolver);

            return CloudServer.BuildFullyQualifiedName(genesisOrgId, "cloud");
        }

        public static string ToDisplayString(string server)
        {
            if (string.IsNullOrEmpty(server))
                return server;

            string genesisOrgId;
            // The reverse direction consults only the cache, so it never throws. An unknown id is
            // shown as is, inside a "unity" name.
            if (!CloudServer.TryGetGenesisOrgId(server, out genesisOrgId))
                return server;

            string unitySlug = GetSlugFromId(
                genesisOrgId, CmConnection.Get().UnityOrgCache);
            return CloudServer.BuildFullyQualifiedName(unitySlug, "unity");
        }

        public static string GetIdFromSlug(
            string slug,
            IUnityOrgCache cache,
            IUnityOrgResolver unityOrgResolver)
        {
            string genesisOrgId;

            // A cache hit avoids the resolver entirely.
            if (cache != null &&
                cache.TryGetIdFromSlug(slug, out genesisOrgId))
            {
                return genesisOrgId;
            }

            // With no cache hit and no resolver, this returns null instead of throwing;
            // FromUserInput then passes that null to BuildFullyQualifiedName.
            if (unityOrgResolver == null)
                return null;

            // A resolver that cannot map the slug raises CANT_RESOLVE_ORGANIZATION carrying the
            // slug.
            if (!unityOrgResolver.TryGetIdFromSlug(slug, out genesisOrgId))
                throw new CmException("CANT_RESOLVE_ORGANIZATION", slug);

            // Caches the pair so later lookups in either direction, including ToDisplayString, can
            // succeed without the resolver.
            if (cache != null)
                cache.AddEntry(genesisOrgId, slug);

            return genesisOrgId;
        }

        /// <summary>
        /// Same cache-then-resolver flow as GetIdFromSlug, except the resolver is asked with
        /// explicit username and token or password.
        /// </summary>
        public static string GetIdFromSlugForcingCredentials(
            string slug,
            string username,
            string tokenOrPassword,
            IUnityOrgCache cache,
            IUnityOrgResolver unityOrgResolver)
        {
            string genesisOrgId;

            if (cache != null &&
                cache.TryGetIdFromSlug(slug, out genesisOrgId))
            {
                return genesisOrgId;
            }

            if (unityOrgResolver == null)
                return null;

            if (!unityOrgResolver.TryGetIdFromSlugUsingCredentials(
                    slug, username, tokenOrPassword, out genesisOrgId))
            {
                throw new CmException("CANT_RESOLVE_ORGANIZATION", slug);
            }

            if (cache != null)
                cache.AddEntry(genesisOrgId, slug);

            return genesisOrgId;
        }

        public static string GetSlugFromId(
            string genesisOrgId, IUnityOrgCache cache)
        {
            // Without a cache, or with no entry for the id, the id itself is returned as the
            // display slug.
            if (cache == null)
                return genesisOrgId;

            string unitySlug;
            if (cache.TryGetSlugFromId(genesisOrgId, out unitySlug))
                return unitySlug;

            return genesisOrgId;
        }
    }
}
