using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// One entry of the history of an item: a revision or a branch it went through.
    /// </summary>
    [Serializable]
    public class HistoryBase : RepObjectInfo
    {
        public string Name;
    }
}
