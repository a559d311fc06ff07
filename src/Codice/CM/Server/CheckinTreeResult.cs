/*
 * Holds the outputs of a checkin tree computation: the resulting tree plus the revisions, child
 * items, items and move records created. The lists start empty, DeletedFiles starts null, and
 * CreatedChangesetId starts at 0 until each is set.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server
{
    public class CheckinTreeResult
    {
        public TreeNode ResultTree = null;
        public List<RevisionInfo> RevisionInfos = new List<RevisionInfo>();
        public List<ChildItem> ChildrenItems = new List<ChildItem>();
        public List<ItemInfo> ItemInfos = new List<ItemInfo>();
        public List<MoveRealizationInfo> MoveRealizations = new List<MoveRealizationInfo>();
        public HashSet<long> DeletedFiles = null;
        public long CreatedChangesetId = 0;
    }
}
