/*
 * All is 0 and so sets no bit, while OnlyLocked is bit 0.
 */
using System;

namespace Codice.CM.Common
{
    [Flags]
    [CompatibilityGuidAttribute("88ca30df-7ba4-49c5-a5e8-ca20ffc32fb6")]
    public enum ListLockOptions : byte
    {
        All = 0,
        OnlyLocked = 1 << 0,
    }
}
