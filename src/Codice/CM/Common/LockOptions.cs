/*
 * Lock flags: None 0, CustomCreation bit 0, FileConflict bit 1, and the two can combine.
 */
using System;

namespace Codice.CM.Common
{
    [Flags]
    [CompatibilityGuidAttribute("ef731c59-df42-4f3a-8673-194ab14a7769")]
    public enum LockOptions : byte
    {
        None = 0,
        CustomCreation = 1 << 0,
        FileConflict = 1 << 1
    }
}
