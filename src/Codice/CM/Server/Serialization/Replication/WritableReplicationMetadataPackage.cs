using System.Collections;
using System.Collections.Generic;

namespace Codice.CM.Server.Serialization.Replication
{
    /// <summary>
    /// The metadata of one replication package, one list per section, as
    /// PackageWriter.SerializeReplicationPackage writes them. No list may be null.
    /// </summary>
    public class WritableReplicationMetadataPackage
    {
        public IList TreeNodes;
        public IList Branches;
        public IList Items;
        public IList Labels;
        public IList Links;
        public IList LinkReals;
        public IList RevisionMerges;
        public IList Changesets;
        public IList MoveReals;
        public IList ReviewComments;
        public IList Reviews;
        public IList Attributes;
        public IList AttributeReals;
        public IList SEIDs;
        public IList ACLs;
        public List<ReplicatedObjectInfoPusher> ReplicatedObjects;
    }
}
