using System;

namespace Codice.Client.Common.FsNodeReaders
{
    /// <summary>
    /// ushort so that it matches the width of the native flags field in FtsEnt.
    /// </summary>
    [Flags]
    internal enum FtsFlags : ushort
    {
        FTS_DONTCHDIR = 0x01,   /* don't chdir .. to the parent */
        FTS_SYMFOLLOW = 0x02,   /* followed a symlink to get here */
    }
}
