using System;

namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// A changeset made up during a recursive merge to stand for the common ancestor of two
    /// changesets that have several: SrcChangeset and DstChangeset were merged over UsedAncestor,
    /// Bases are the ancestors that were folded, and Id is the virtual changeset that resulted.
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
