/*
 * Builds the set of security identifiers whose permissions apply to the current user: the user,
 * everybody, the owner identity when the user owns the object, and the user's groups.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using static SecurityManager.CheckPerm.CheckPermission;

namespace SecurityManager.CheckPerm
{
    internal static class SeidsToCheckPermissions
    {
        internal static HashSet<SEID> Get(
            SEID currentUser,
            SEID owner,
            IPermissionSeidRetriever seidRetriever)
        {
            HashSet<SEID> result = new HashSet<SEID>();

            result.Add(currentUser);

            if (!currentUser.Equals(SEIDConsts.EVERYBODY_SEID))
                result.Add(SEIDConsts.EVERYBODY_SEID);

            // A null owner skips the ownership check, so OWNER_SEID is added only for a known
            // owner that the retriever matches to the user.
            if (owner != null)
            {
                if (seidRetriever.IsOwner(owner, currentUser))
                {
                    result.Add(SEIDConsts.OWNER_SEID);
                }
            }

            // Groups that repeat an identifier already present are absorbed by the set.
            foreach (SEID seidGroup in seidRetriever.GetSEIDGroups(currentUser))
                result.Add(seidGroup);

            return result;
        }
    }
}
