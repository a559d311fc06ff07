/*
 * Records removal of item ItemId from directory revision DirRev at CmPath.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class RemovedRealizationInfo : RepObjectInfo
    {
        public long ItemId;
        public RevisionInfo DirRev;
        public string CmPath;
    }
}
