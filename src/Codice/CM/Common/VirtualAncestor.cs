using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// A changeset made up while merging when a merge has more than one common
    /// ancestor: the pair it joins, the ancestor used for them and the bases
    /// merged into it.
    /// </summary>
    [Serializable]
    public class VirtualAncestor
    {
        public long Id;
        public long SrcChangeset;
        public long DstChangeset;
        public long UsedAncestor;
        public long[] Bases;
    }
}
