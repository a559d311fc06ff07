using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// A data segment whose buffer may be larger than its content: Length tells how
    /// many of its bytes are data.
    /// </summary>
    [Serializable]
    public class ObjectDataInfoWithSize : ObjectDataInfo
    {
        public int Length;
    }
}
