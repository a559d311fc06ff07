using System;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;

namespace Codice.CM.Server.Merge
{
    //The TreeRevisionProvider allows to obtain the full tree of a changeset
    public class TreeRevisionProvider : ITreeRevisionProvider
    {
        /// <summary>
        /// Delegates to the data layer for the full changeset tree of revision revId.
        /// </summary>
        public TreeNode GetTreeForRevision(
            uint orgId, RepId repId, long revId, Guid trId, SEID user, string clientMachine)
        {
            return DataQueryFactory.Get().GetChangesetTreeForRevision(orgId, repId, revId, trId);
        }
    }
}
