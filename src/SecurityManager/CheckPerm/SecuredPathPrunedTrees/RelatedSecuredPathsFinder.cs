/*
 * Wraps each secured path record with a SecuredPath built from it, so a path can be matched
 * against every rule. Build must be used to create an instance. Lookups scan the wrapped list in
 * input order and hand back the original records.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data.Security;

namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    internal class RelatedSecuredPathsFinder
    {
        /// <summary>
        /// False when Build got a null or empty list.
        /// </summary>
        internal bool AreSecuredPathsDefined { get { return mExtendedSecPaths.Count > 0; } }

        internal static RelatedSecuredPathsFinder Build(IList<SecuredPathInfo> securedPathInfos)
        {
            RelatedSecuredPathsFinder result = new RelatedSecuredPathsFinder();
            result.Initialize(securedPathInfos);
            return result;
        }

        /// <summary>
        /// Linear scan: returns every record whose SecuredPath applies to the path, with false as
        /// the first argument. The result is an empty list, not null, when none match.
        /// </summary>
        internal List<SecuredPathInfo> GetRelatedSecuredPaths(string path)
        {
            List<SecuredPathInfo> result = new List<SecuredPathInfo>();

            foreach (ExtendedSecuredPathInfo info in mExtendedSecPaths)
            {
                if (!info.SecPath.AppliesToPath(false, path))
                {
                    continue;
                }

                result.Add(info.SecPathInfo);
            }

            return result;
        }

        /// <summary>
        /// Returns a fresh list, so callers can change it without touching the finder's own state.
        /// </summary>
        internal IList<SecuredPathInfo> GetSecuredPaths()
        {
            IList<SecuredPathInfo> result = new List<SecuredPathInfo>(mExtendedSecPaths.Count);
            foreach (ExtendedSecuredPathInfo info in mExtendedSecPaths)
            {
                result.Add(info.SecPathInfo);
            }

            return result;
        }

        private RelatedSecuredPathsFinder()
        {
        }

        private void Initialize(IList<SecuredPathInfo> securedPathInfos)
        {
            if (securedPathInfos == null)
            {
                return;
            }

            foreach (SecuredPathInfo securedPathInfo in securedPathInfos)
            {
                ExtendedSecuredPathInfo extInfo = new ExtendedSecuredPathInfo();
                extInfo.SecPathInfo = securedPathInfo;
                extInfo.SecPath = new SecuredPath(securedPathInfo);
                mExtendedSecPaths.Add(extInfo);
            }
        }

        /// <summary>
        /// Filled once by Initialize and only read afterwards. Each entry pairs a record with the
        /// SecuredPath built from it.
        /// </summary>
        IList<ExtendedSecuredPathInfo> mExtendedSecPaths = new List<ExtendedSecuredPathInfo>();

        private class ExtendedSecuredPathInfo
        {
            internal SecuredPathInfo SecPathInfo;
            internal SecuredPath SecPath;
        }
    }
}
