/*
 * Feature flags stored in a long, in which bit 1 has no member.
 */
using System;

namespace Codice.CM.Common
{
    [Flags]
    [CompatibilityGuidAttribute("ab91e8cd-e1e9-4848-8948-9269134f688a")]
    public enum Features : long
    {
        None = 0L,
        Unity3D = 1L << 0,
        Floating = 1L << 2,
        Apm = 1L << 3,
        /// <summary>
        /// 0x18 sets bits 3 and 4, so it contains Apm (bit 3) and HasFlag(Apm) is true for it.
        /// </summary>
        UnlimitedUsers = 0x18L
    }
}
