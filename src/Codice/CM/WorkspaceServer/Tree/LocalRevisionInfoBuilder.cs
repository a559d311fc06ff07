/*
 * Builds the RevisionInfo for a locally added item: the caller supplies branch, item, type and
 * repository, while id, changeset and parent are set to -1, and a null owner falls back to the
 * current user's SEID from UserInfo.
 */
using System;

using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.CM.WorkspaceServer.Tree
{
    public static class LocalRevisionInfoBuilder
    {
        public static RevisionInfo BuildLocalAddRevisionInfo(
            RepId repId,
            long brId,
            long itemId,
            EnumRevisionType revType,
            SEID owner)
        {
            RevisionInfo result = new RevisionInfo();

            result.Id = -1;
            result.BranchId = brId;
            result.Changeset = -1;
            result.ItemId = itemId;
            result.Owner = owner != null ? owner :
                UserInfo.Get().GetCurrentSEID();
            result.ParentId = -1;
            result.Type = revType;
            result.RepId = repId;

            return result;
        }
    }
}
