namespace Codice.Client.Common.FsNodeReaders
{
    /// <summary>
    /// fts_info of an FTSENT (glibc fts.h): what kind of entry fts_read returned.
    /// </summary>
    internal enum FtsInfo : ushort
    {
        /// <summary>
        /// Values and the ushort base type must mirror the native header, so an fts_info value
        /// casts straight to this enum.
        /// </summary>
        FTS_D = 1,          /* preorder directory */
        FTS_DC = 2,         /* directory that causes cycles */
        FTS_DEFAULT = 3,    /* none of the above */
        FTS_DNR = 4,        /* unreadable directory */
        FTS_DOT = 5,        /* dot or dot-dot */
        FTS_DP = 6,         /* postorder directory */
        FTS_ERR = 7,        /* error; errno is set */
        FTS_F = 8,          /* regular file */
        FTS_INIT = 9,       /* initialized only */
        FTS_NS = 10,        /* stat(2) failed */
        FTS_NSOK = 11,      /* no stat(2) requested */
        FTS_SL = 12,        /* symbolic link */
        FTS_SLNONE = 13,    /* symbolic link without target */
        FTS_W = 14          /* whiteout object */
    }
}
