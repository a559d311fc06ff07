using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// One page of a query result: the objects, the direction the page was read in,
    /// and the offset the following page starts at (null when there is none).
    /// </summary>
    [Serializable]
    public class QueryResultWithOffset
    {
        public object Result;
        public EnumQueryDirection EnumQueryDirection;
        public uint? NextOffset;
    }
}
