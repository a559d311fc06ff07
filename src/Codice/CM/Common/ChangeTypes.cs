using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Each member is its own bit, so states combine; None (zero) means no bit set, and the next
    /// free bit is 131072.
    /// </summary>
    [Flags]
    public enum ChangeTypes
    {
        None = 0,
        Private = 1,
        Added = 2,
        Deleted = 4,
        LocallyDeleted = 8,
        Changed = 16,
        CheckedOut = 32,
        Copied = 64,
        Replaced = 128,
        LocallyMoved = 256,
        Moved = 512,
        Ignored = 1024,
        Cloaked = 2048,
        DirWithChanges = 4096,
        HiddenChanged = 8192,
        UpToDate = 16384,
        MovedSrc = 32768,
        GarbageCopied = 65536,
    }
}
