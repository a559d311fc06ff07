/*
 * Fetches the ACL of each secured path through the given retriever and folds them, in list order,
 * into one ACL. A null or empty path list yields a null ACL.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;

namespace SecurityManager.CheckPerm
{
    public static class SecuredPathAclCalculator
    {
        public static Acl GetAclForSecuredPaths(
            uint orgId,
            IList<SecuredPathInfo> securedPaths,
            CheckPermission.IAclRetriever aclRetriever)
        {
            List<Acl> acls = GetSecuredPathAcls(orgId, securedPaths, aclRetriever);
            return CombineSecuredPathAcls(acls);
        }

        /// <summary>
        /// The first ACL is cloned so MergePath never modifies the caller's ACLs, and each later
        /// ACL is merged onto that clone. Example: [a,b,c] gives clone(a), merged with b, then with
        /// c. An empty list returns null.
        /// </summary>
        internal static Acl CombineSecuredPathAcls(IList<Acl> acls)
        {
            Acl result = null;

            foreach (Acl acl in acls)
            {
                if (result == null)
                {
                    result = acl.Clone() as Acl;
                    continue;
                }

                result.MergePath(acl);
            }

            return result;
        }

        internal static Acl GetSecuredPathAcl(
            uint orgId, SecuredPathInfo info, CheckPermission.IAclRetriever aclRetriever)
        {
            return aclRetriever.GetAcl(orgId, SotFromObjInfo.Get(info));
        }

        /// <summary>
        /// Null and empty inputs both give an empty list, which CombineSecuredPathAcls turns into
        /// null.
        /// </summary>
        static List<Acl> GetSecuredPathAcls(
            uint orgId, IList<SecuredPathInfo> securedPaths, CheckPermission.IAclRetriever aclRetriever)
        {
            List<Acl> result = new List<Acl>();

            if (securedPaths == null || securedPaths.Count == 0)
                return result;

            foreach (SecuredPathInfo info in securedPaths)
            {
                result.Add(GetSecuredPathAcl(orgId, info, aclRetriever));
            }

            return result;
        }
    }
}
