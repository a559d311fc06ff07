using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// An object of a repository known only by its id, with its owner.
    /// </summary>
    [Serializable]
    public class ObjectInRepInfo : ObjectInfo
    {
        public RepId RepId = RepId.Invalid;
        public long Id = RepObjectInfo.UNASSIGNED_ID;
    }
}
