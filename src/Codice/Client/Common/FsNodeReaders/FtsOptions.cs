using System;

namespace Codice.Client.Common.FsNodeReaders
{
    /// <summary>
    /// Options of fts_open and fts_children (glibc fts.h).
    /// </summary>
    [Flags]
    internal enum FtsOptions : int
    {
        /// <summary>
        /// Flags combine with bitwise OR; the values must stay equal to the native constants passed
        /// to fts_open as an int.
        /// </summary>
        FTS_NONE = 0x0000,
        FTS_COMFOLLOW = 0x0001,     /* follow command line symlinks */
        FTS_LOGICAL = 0x0002,       /* logical walk */
        FTS_NOCHDIR = 0x0004,       /* don't change directories */
        FTS_NOSTAT = 0x0008,        /* don't get stat info */
        FTS_PHYSICAL = 0x0010,      /* physical walk */
        FTS_SEEDOT = 0x0020,        /* return dot and dot-dot */
        FTS_XDEV = 0x0040           /* don't cross devices */
    }
}
