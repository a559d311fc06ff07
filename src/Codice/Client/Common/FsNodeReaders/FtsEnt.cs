using System;
using System.Runtime.InteropServices;

namespace Codice.Client.Common.FsNodeReaders
{
    /// <summary>
    /// Mirrors the native fts(3) FTSENT record for P/Invoke. With sequential layout, field order
    /// and widths must match the platform's struct exactly, or every field after a mismatch reads
    /// the wrong bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FtsEnt
    {
        internal IntPtr Cycle;  /* cycle node */
        internal IntPtr Parent; /* parent directory */
        internal IntPtr Link;   /* next file structure */
        internal long Number;   /* local numeric value */
        internal IntPtr Pointer;    /* local address value */
        internal IntPtr Name;           /* file name */
        internal IntPtr Path;   /* access path */
        internal int Errno;     /* errno for this node */
        internal int SymFd;     /* symlink components helper file descriptor. */
        internal ushort PathLen;    /* strlen(access path) */
        internal ushort NameLen;    /* strlen(file name) */
        internal ulong Ino;     /* inode */
        internal int Dev;       /* device */
        internal ulong Nlink;    /* link count */
        internal short Level;           /* depth (-1 to N) */
        internal FtsInfo Info;  /* user flags for this file */
        internal FtsFlags Flags;    /* private flags for this file */
        internal FtsInstructions Instr;     /* fts_set() instructions */
        internal IntPtr Statp;  /* stat(2) information */
        internal IntPtr AccPath;            /* access path beginning */
    };
}
