/*
 * Describes a move of item ItemId from a source directory revision and path to a destination one.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class MoveRealizationInfo : RepObjectInfo
    {
        public long ItemId;
        public RevisionInfo SrcDirRev;
        public string SrcCmPath;
        public RevisionInfo DstDirRev;
        public string DstCmPath;
    }
}
