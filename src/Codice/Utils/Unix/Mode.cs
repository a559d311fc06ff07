using System;

namespace Codice.Utils.Unix
{
    /// <summary>
    /// The bits of a stat st_mode: the file type bits and the permission bits.
    /// </summary>
    [Flags]
    public enum Mode : uint
    {
        OX = 0x1,
        OW = 0x2,
        OR = 0x4,
        GX = 0x8,
        GW = 0x10,
        GR = 0x20,
        UX = 0x40,
        UW = 0x80,
        UR = 0x100,
        Sticky = 0x200,
        SetGid = 0x400,
        SetUid = 0x800,
        FIFO = 0x1000,
        CharDevice = 0x2000,
        Directory = 0x4000,
        File = 0x8000
    }
}
