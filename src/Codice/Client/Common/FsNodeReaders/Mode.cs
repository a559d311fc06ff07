using System;

namespace Codice.Client.Common.FsNodeReaders
{
    /// <summary>
    /// st_mode bits of a stat (Linux): the permission bits and the file-type bits. A type is a
    /// combination of the four type bits (a symbolic link is File | CharDevice).
    /// </summary>
    [Flags]
    internal enum Mode : uint
    {
        OX = 0x0001,
        OW = 0x0002,
        OR = 0x0004,
        GX = 0x0008,
        GW = 0x0010,
        GR = 0x0020,
        UX = 0x0040,
        UW = 0x0080,
        UR = 0x0100,

        FIFO = 0x1000,
        CharDevice = 0x2000,
        Directory = 0x4000,
        File = 0x8000
    }
}
