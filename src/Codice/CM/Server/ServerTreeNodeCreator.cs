/*
 * Creates server-side changed tree nodes, each a plain ChangedNode built from the given name,
 * revision info and status.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server
{
    public class ServerTreeNodeCreator : SerializedTreeChangedNode.ITreeChangedNodeCreator
    {
        public ChangedNode CreateTreeChangedNode(string name, RevisionInfo revInfo, TreeNodeStatus status)
        {
            return new ChangedNode(name, revInfo, status);
        }
    }
}
