/*
 * Holds one record parsed from git diff-tree raw output: the old and new modes as integers, the
 * two object SHAs as hex byte arrays, the one-letter status and the path. SrcPath is set only for
 * records that carry two paths and is null otherwise. The Is* properties test the status letter.
 */
namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal readonly struct GitDiffEntry
    {
        internal readonly int OldMode;
        internal readonly int NewMode;
        internal readonly byte[] OldHexSha;
        internal readonly byte[] NewHexSha;
        internal readonly char Status;
        internal readonly string Path;
        internal readonly string? SrcPath;

        internal GitDiffEntry(
            int oldMode,
            int newMode,
            byte[] oldHexSha,
            byte[] newHexSha,
            char status,
            string path,
            string? srcPath)
        {
            OldMode = oldMode;
            NewMode = newMode;
            OldHexSha = oldHexSha;
            NewHexSha = newHexSha;
            Status = status;
            Path = path;
            SrcPath = srcPath;
        }

        internal bool IsAdded { get { return Status == 'A'; } }
        internal bool IsDeleted { get { return Status == 'D'; } }
        /// <summary>
        /// GitDiffTree passes -M100%, so 'R' appears only for renames whose content is unchanged.
        /// </summary>
        internal bool IsMove { get { return Status == 'R'; } }
        internal bool IsTypeChanged { get { return Status == 'T'; } }
        internal bool IsModified { get { return Status == 'M'; } }
    }
}
