namespace Codice.Client.Common.FsNodeReaders
{
    /// <summary>
    /// fts_instr of an FTSENT (glibc fts.h): what fts_set asked for the entry.
    /// </summary>
    internal enum FtsInstructions : ushort
    {
        FTS_AGAIN = 1,      /* read node again */
        FTS_FOLLOW = 2,     /* follow symbolic link */
        FTS_NOINSTR = 3,    /* no instructions */
        FTS_SKIP = 4        /* discard node */
    }
}
