/*
 * Caches a Permission per list of secured paths. Two lists count as the same key when they hold
 * the same Id values in the same order, so a permission computed for one list can be reused for
 * another list built separately.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    internal class SecuredPathListPermissionCache
    {
        /// <summary>
        /// Add throws if an equal list is already cached, so each list is set only once. The list
        /// itself is kept as the key, so changing it afterwards breaks lookups.
        /// </summary>
        internal void Set(List<SecuredPathInfo> secPaths, Permission permission)
        {
            mCache.Add(secPaths, permission);
        }

        /// <summary>
        /// Returns null when no equal list has been set; a null stored through Set looks the same.
        /// </summary>
        internal Permission Get(List<SecuredPathInfo> secPaths)
        {
            Permission result;

            if (!mCache.TryGetValue(secPaths, out result))
                return null;

            return result;
        }

        Dictionary<List<SecuredPathInfo>, Permission> mCache =
            new Dictionary<List<SecuredPathInfo>, Permission>(
                SecuredPathListComparer.Comparer);

        class SecuredPathListComparer : IEqualityComparer<List<SecuredPathInfo>>
        {
            internal static readonly SecuredPathListComparer Comparer =
                new SecuredPathListComparer();

            bool IEqualityComparer<List<SecuredPathInfo>>.Equals(
                List<SecuredPathInfo> x,
                List<SecuredPathInfo> y)
            {
                if (x.Count != y.Count)
                    return false;

                for (int i = 0; i < x.Count; i++)
                {
                    if (x[i].Id != y[i].Id)
                        return false;
                }

                return true;
            }

            int IEqualityComparer<List<SecuredPathInfo>>.GetHashCode(
                List<SecuredPathInfo> obj)
            {
                // A single path hashes as its Id alone. Otherwise each Id hash h is folded in as
                // (result * 33) ^ h, starting from 19: Id hashes a then b give ((19*33)^a)*33^b =
                // (627^a)*33^b, and an empty list hashes to 19.
                if (obj.Count == 1)
                    return obj[0].Id.GetHashCode();

                int result = 19; // prime

                foreach (SecuredPathInfo secPath in obj)
                {
                    result = result * 33 ^ secPath.Id.GetHashCode();
                }

                return result;
            }
        }
    }
}
