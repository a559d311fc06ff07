/*
 * Flags that describe what a merge did to an item, combinable bitwise.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    [Flags]
    public enum MergeChangeType : short
    {
        None = 0,
        Copied = 1,
        Replaced = 2,
        Merged = 4,
        Moved = 8,
        Deleted = 16,
        Added = 32,
        /// <summary>
        /// All is the OR of every single flag: 1+2+4+8+16+32 = 63.
        /// </summary>
        All = 63,
    }
}
