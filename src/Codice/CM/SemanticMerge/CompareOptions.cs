using System;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// What a text comparison of two declarations leaves aside.
    /// </summary>
    [Flags]
    public enum CompareOptions
    {
        None = 0,
        IgnoreIndent = 1,
        IgnoreEmptyLines = 2,
        IgnoreEol = 4,
        IgnoreWhiteSpaces = 8
    }
}
