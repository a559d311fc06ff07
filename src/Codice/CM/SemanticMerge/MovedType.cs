using System;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// How a matched declaration moved: renamed, taken to another parent, or both.
    /// </summary>
    [Flags]
    public enum MovedType
    {
        None = 0,
        Renamed = 1,
        ParentChanged = 2
    }
}
