/*
 * Looks up secured paths in one repository by id, by path and tag, or by branch. The branch lookup
 * can be narrowed to a path, with a case-ignoring flag.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface ISecuredPathQuery
    {
        IList<SecuredPathInfo> GetAllSecuredPaths(uint orgId, RepId repId);

        /// <summary>
        /// Takes the same parameters as the GetSecuredPath overload that follows.
        /// </summary>
        SecuredPathInfo LoadSecuredPath(uint orgId, RepId repId, long securePathId);

        SecuredPathInfo GetSecuredPath(uint orgId, RepId repId, long securePathId);

        IList<SecuredPathInfo> GetSecuredPath(uint orgId, RepId repId, string path, string tag);

        IList<SecuredPathInfo> GetRelatedSecuredPaths(uint orgId, RepId repId, long branchId, bool bIgnoreCase, string path);

        IList<SecuredPathInfo> GetRelatedSecuredPaths(uint orgId, RepId repId, long branchId);
    }
}
