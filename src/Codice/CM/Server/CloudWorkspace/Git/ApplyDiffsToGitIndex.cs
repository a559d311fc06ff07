using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Codice.Client.BaseCommands.Import;
using Codice.CM.Common;
using Codice.CM.Common.Checkin;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Server.CloudWorkspace.Git.Commands;
using Codice.CM.Server.CloudWorkspace.Git.Lfs;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    // Takes the diffs produced by Plastic and applies them to the Git index: new blobs,
    // deleted files, moves and LFS classification changes. Plastic directory entries are
    // skipped since Git tracks files only; directory diffs still matter for the moves and
    // deletes detected below.
    //
    // Three commands end up being used:
    //
    //   git hash-object   for blobs whose content needs conversion
    //   git ls-files      to resolve the source entries of moved/deleted paths
    //   git update-index  to finally stage the changes
    //
    // Moves need special treatment: beyond the explicit file moves the diffs can contain
    // directory moves, in which case the affected paths come only as regular added/deleted
    // diffs. The current index is consulted to rebuild the source paths of every affected
    // file.
    internal static class ApplyDiffsToGitIndex
    {
        private const string SYMLINK_GIT_MODE = "120000";

        internal static async Task<List<PendingLfsUpload>> ApplyAsync(
            uint orgId,
            RepId repId,
            long headCsetId,
            List<Difference> diffs,
            GitAttributesLfsMatcher lfsMatcher,
            string repoPath,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            Codice.CM.Common.SEID user,
            CancellationToken ct = default(CancellationToken))
        {
            var pending = new Pending();
            var removedGitPaths = new List<string>();
            var moves = new List<Move>();

            // Paths added or changed in the same changeset. A move that resolves to one of
            // these must not overwrite its content.
            var changedGitPaths = new HashSet<string>(StringComparer.Ordinal);

            foreach (Difference diff in diffs)
            {
                if (diff is DiffXlinkChanged)
                {
                    throw new NotSupportedException("Xlinks are not supported.");
                }

                switch (diff.Status)
                {
                    case Difference.DiffNodeStatus.Added:
                    case Difference.DiffNodeStatus.Changed:
                        // directories are not tracked by Git, protection-only changes keep the content
                        if (diff.IsDirectory || diff.OnlyChangedItemFsProtection) break;

                        // Plastic paths start with '/', and Git paths are the same paths without
                        // it.
                        string gitPath = diff.Path[1..];
                        ThrowIfUnsafeGitPath(repoPath, gitPath);
                        // Recorded so that a move landing on the same destination does not replace
                        // this content.
                        changedGitPaths.Add(gitPath);

                        AddFileRevision(
                            orgId,
                            repId,
                            repoPath,
                            gitPath,
                            diff.RevInfo,
                            FSProtectionConverter.IsExecutable(diff.ItemFSProtection),
                            lfsMatcher,
                            pending,
                            user);
                        break;

                    case Difference.DiffNodeStatus.Deleted:
                        removedGitPaths.Add(diff.Path[1..]);
                        break;

                    case Difference.DiffNodeStatus.Moved:
                        moves.Add(new Move((DiffMoved)diff));
                        break;
                }
            }

            // ls-files is run only when there are moves or deletes to resolve.
            if (moves.Count > 0 || removedGitPaths.Count > 0)
            {
                await ApplyMovesAndDeletesAsync(
                    orgId,
                    repId,
                    headCsetId,
                    moves,
                    removedGitPaths,
                    changedGitPaths,
                    lfsMatcher,
                    repoPath,
                    allowedGitProtocols,
                    bufferPool,
                    pending,
                    user,
                    ct).ConfigureAwait(false);
            }

            if (pending.DiskPathsToHash.Count > 0)
            {
                List<string> hashes = await GitHashObject.RunBatchAsync(
                    repoPath, pending.DiskPathsToHash, allowedGitProtocols, bufferPool, ct)
                    .ConfigureAwait(false);

                // GitHashObject returns the hashes in input order
                for (int i = 0; i < hashes.Count; i++)
                {
                    GitIndexEntry entry = pending.EntriesToHash[i];
                    pending.EntriesToAdd.Add(
                        new GitIndexEntry(entry.Mode, hashes[i], entry.Path));
                }
            }

            // Nothing to stage, so update-index is skipped. LFS uploads can only exist together
            // with added entries, so this list is empty here.
            if (pending.EntriesToAdd.Count == 0 && pending.GitPathsToRemove.Count == 0)
            {
                return pending.LfsUploads;
            }

            await GitUpdateIndex.RunBatchAsync(
                repoPath,
                pending.EntriesToAdd,
                pending.GitPathsToRemove,
                allowedGitProtocols,
                bufferPool,
                ct).ConfigureAwait(false);

            return pending.LfsUploads;
        }

        private static async Task ApplyMovesAndDeletesAsync(
            uint orgId,
            RepId repId,
            long headCsetId,
            List<Move> moves,
            List<string> deletedGitPaths,
            HashSet<string> changedGitPaths,
            GitAttributesLfsMatcher lfsMatcher,
            string repoPath,
            string allowedGitProtocols,
            FlexibleBufferPool bufferPool,
            Pending pending,
            Codice.CM.Common.SEID user,
            CancellationToken ct)
        {
            // Directory moves by their destination Git path
            var dirMovesByDst = new Dictionary<string, Move>(StringComparer.Ordinal);

            foreach (var move in moves)
            {
                ThrowIfUnsafeGitPath(repoPath, move.GitDstPath);

                if (move.Diff.IsDirectory)
                {
                    // Keyed by destination because paths inside a moved directory arrive already
                    // rewritten to the destination.
                    dirMovesByDst[move.GitDstPath] = move;
                }
            }

            var movesByGitSrc = new Dictionary<string, Move>(StringComparer.Ordinal);

            foreach (var move in moves)
            {
                // Keys are source paths as they exist in the current index, with every enclosing
                // directory move undone. A later move with the same key replaces an earlier one.
                movesByGitSrc[GetOriginalSrcGitPath(move, dirMovesByDst)] = move;
            }

            foreach (string deletedGitPath in deletedGitPaths)
            {
                // A path deleted inside a directory moved in this changeset is reported under its
                // new location, but the index still holds it under the old one.
                string gitPathInVersioned = ToOriginalGitPath(deletedGitPath, dirMovesByDst);
                ThrowIfUnsafeGitPath(repoPath, gitPathInVersioned);
                // A null value marks a delete. It shares the dictionary with moves so that a path
                // under a deleted directory, or under a moved one, resolves to the right owner.
                movesByGitSrc[gitPathInVersioned] = null;
            }

            // Only the topmost source path needs to be queried, the parents of the deleted
            // directories are told apart when processing the entries found
            var srcBatch = new List<string>(movesByGitSrc.Count);

            // A source with an indexed ancestor is skipped because querying the ancestor already
            // lists its files. Entries are matched back to the deepest key below, so a nested move
            // or delete still overrides its parent's.
            foreach (string gitSrcPath in movesByGitSrc.Keys)
            {
                if (FindClosestParent(movesByGitSrc, gitSrcPath) != null)
                    continue;

                srcBatch.Add(gitSrcPath);
            }

            List<GitIndexEntry> entries = await GitLsFilesStage.RunBatchAsync(
                repoPath, srcBatch, allowedGitProtocols, bufferPool, ct).ConfigureAwait(false);

            foreach (GitIndexEntry entry in entries)
            {
                string matchedSrcGitPath = FindPathOrClosestParent(movesByGitSrc, entry.Path);

                if (matchedSrcGitPath == null)
                    continue;

                // Every matched source entry leaves its old path, whether the path is moved or
                // deleted. The destination is added separately.
                pending.GitPathsToRemove.Add(entry.Path);

                Move move = movesByGitSrc[matchedSrcGitPath];

                if (move == null)
                    continue; // deleted path, content is gone with the removal

                move.SrcFound = true;

                AddMovedEntry(
                    orgId,
                    repId,
                    headCsetId,
                    move,
                    entry,
                    changedGitPaths,
                    lfsMatcher,
                    repoPath,
                    pending,
                    user);
            }

            // Directory moves are resolved through the queried entries; a file move whose
            // source is missing within the index is an inconsistency
            foreach (var move in moves)
            {
                if (!move.Diff.IsDirectory && !move.SrcFound)
                {
                    throw new InvalidOperationException(
                        "Index entry not found for path:" + move.OriginalSrcGitPath);
                }
            }
        }

        private static void AddMovedEntry(
            uint orgId,
            RepId repId,
            long headCsetId,
            Move move,
            GitIndexEntry entry,
            HashSet<string> changedGitPaths,
            GitAttributesLfsMatcher lfsMatcher,
            string repoPath,
            Pending pending,
            Codice.CM.Common.SEID user)
        {
            string dstGitPath = move.Diff.DstPath[1..];
            // For a directory move, the rest of the index path below the original source,
            // including its leading '/'. Example: source "a/b" and entry "a/b/c/d.txt" give
            // "/c/d.txt". For a file move it is empty.
            string relativeCmPath = move.Diff.IsDirectory
                ? entry.Path[move.OriginalSrcGitPath.Length..]
                : string.Empty;

            string dstFullGitPath = dstGitPath + relativeCmPath;

            // A path added or changed in the same changeset keeps that content; the move
            // must not overwrite it
            if (changedGitPaths.Contains(dstFullGitPath))
                return;

            // With no change in LFS classification, the existing blob SHA and mode are reused and
            // no content is downloaded.
            if (!ChangesLfsClassification(lfsMatcher, entry, dstFullGitPath))
            {
                pending.EntriesToAdd.Add(
                    new GitIndexEntry(entry.Mode, entry.Sha, dstFullGitPath));
                return;
            }

            // The LFS classification changes, so the revision content is stored again
            RevisionInfo revInfo = move.Diff.IsDirectory
                ? GetRevInfoInMovedDir(orgId, repId, headCsetId, move, relativeCmPath)
                : move.Diff.DstRevInfo;

            AddFileRevision(
                orgId,
                repId,
                repoPath,
                dstFullGitPath,
                revInfo,
                entry.Mode == "100755",
                lfsMatcher,
                pending,
                user);
        }

        // The original source Git path of a move: the deepest enclosing directory move
        // found, if any, determines the prefix that was added to the path
        private static string GetOriginalSrcGitPath(
            Move move, Dictionary<string, Move> dirMovesByDst)
        {
            // The resolved source is cached on the move, so each directory move is resolved once
            // however many nested paths refer to it.
            return move.OriginalSrcGitPath ??= ToOriginalGitPath(
                move.Diff.SrcPath[1..], dirMovesByDst);
        }

        private static string ToOriginalGitPath(
            string gitPath, Dictionary<string, Move> dirMovesByDst)
        {
            string enclosingDst = FindClosestParent(dirMovesByDst, gitPath);

            if (enclosingDst == null)
                return gitPath;

            // The enclosing move's own source is resolved recursively, so nested directory moves
            // chain together. Example: with "x" moved from "a" and "x/y" moved from "x/z",
            // "x/y/f.txt" becomes "a/z/f.txt". The remainder keeps its leading '/' because
            // enclosingDst has no trailing slash.
            return string.Concat(
                GetOriginalSrcGitPath(dirMovesByDst[enclosingDst], dirMovesByDst).AsSpan(),
                gitPath.AsSpan(enclosingDst.Length));
        }

        private static string FindPathOrClosestParent<T>(
            Dictionary<string, T> pathKeys, string gitPath)
        {
            return pathKeys.ContainsKey(gitPath)
                ? gitPath
                : FindClosestParent(pathKeys, gitPath);
        }

        private static string FindClosestParent<T>(
            Dictionary<string, T> pathKeys, string gitPath)
        {
            // Walks parents from deepest to shallowest, so the closest one wins: for "a/b/c.txt"
            // it tries "a/b" and then "a". The loop stops at slash > 0, so the whole path is never
            // tested and a leading '/' gives no empty parent. Use FindPathOrClosestParent when an
            // exact match should count.
            for (int slash = gitPath.LastIndexOf('/'); slash > 0; slash = gitPath.LastIndexOf('/', slash - 1))
            {
                string parent = gitPath[..slash];

                if (pathKeys.ContainsKey(parent))
                    return parent;
            }

            return null;
        }

        private static void AddFileRevision(
            uint orgId,
            RepId repId,
            string repoPath,
            string gitPath,
            RevisionInfo revInfo,
            bool bIsExecutable,
            GitAttributesLfsMatcher lfsMatcher,
            Pending pending,
            Codice.CM.Common.SEID user)
        {
            if (IsLfs(lfsMatcher, gitPath, revInfo.Type, revInfo.Size))
            {
                // Only SHA-256 revisions map to an LFS OID
                if (revInfo.Hash.HashAlgorithm == HashAlgorithmType.Sha256)
                {
                    string oid = ToLowerHexSha(revInfo.Hash);

                    string pointerSha = GitWriteLooseBlob.WriteLfsPointer(
                        repoPath, oid, revInfo.Size);

                    pending.EntriesToAdd.Add(
                        new GitIndexEntry(GetGitMode(revInfo.Type, bIsExecutable), pointerSha, gitPath));
                    pending.LfsUploads.Add(new PendingLfsUpload(
                        new GitLfsPointer(revInfo.Hash, revInfo.Size), revInfo.Id, gitPath));
                    return;
                }

                mLog.WarnFormat(
                    "'{0}' matches a Git LFS pattern but its revision is hashed with {1}, not SHA-256. "
                    + "Storing it as a regular Git blob.",
                    gitPath, revInfo.Hash.HashAlgorithm);
            }

            string gitMode = GetGitMode(revInfo.Type, bIsExecutable);

            // OID revisions already match Git's SHA-1, so the object is written loose
            if (revInfo.Hash.HashAlgorithm == HashAlgorithmType.GitSha1Oid)
            {
                string sha = ToLowerHexSha(revInfo.Hash);

                GitWriteLooseBlob.Write(
                    repoPath, sha, revInfo.Size, orgId, repId, revInfo.Id, user);

                pending.EntriesToAdd.Add(new GitIndexEntry(gitMode, sha, gitPath));
                return;
            }

            // The content needs conversion to the Git repository: write it to disk and let
            // git hash-object take care of it
            string diskPath = Path.Join(repoPath, gitPath);
            DownloadFileContent(orgId, repId, diskPath, revInfo.Id, user);

            pending.DiskPathsToHash.Add(diskPath);
            // The SHA is left empty for now and filled in from hash-object output.
            pending.EntriesToHash.Add(new GitIndexEntry(gitMode, string.Empty, gitPath));
        }

        private static bool IsLfs(
            GitAttributesLfsMatcher lfsMatcher,
            string gitPath,
            EnumRevisionType type,
            long size)
        {
            if (lfsMatcher == null)
                return false;

            // Symlinks are never stored as LFS pointers.
            if (type == EnumRevisionType.enSymLink)
                return false;

            // Empty files are never stored as LFS
            if (size == 0)
                return false;

            return IsLfsPath(lfsMatcher, gitPath);
        }

        // True when the file changes between regular Git blob and LFS pointer (in either
        // direction), only applies to regular and executable files (100644/100755)
        private static bool ChangesLfsClassification(
            GitAttributesLfsMatcher lfsMatcher,
            GitIndexEntry srcEntry,
            string dstGitPath)
        {
            if (lfsMatcher == null)
                return false;

            // Symlinks and other modes never change classification, so their moves keep the
            // existing blob.
            if (srcEntry.Mode != "100644" && srcEntry.Mode != "100755")
                return false;

            // A move such as "a.bin" to "a.txt" can move a file out of or into an LFS pattern,
            // which requires rewriting the content.
            return IsLfsPath(lfsMatcher, srcEntry.Path) != IsLfsPath(lfsMatcher, dstGitPath);
        }

        private static bool IsLfsPath(GitAttributesLfsMatcher lfsMatcher, string gitPath)
        {
            string name = Path.GetFileName(gitPath);
            return lfsMatcher.IsLfsFile(gitPath, name, Path.GetExtension(name));
        }

        private static string GetGitMode(EnumRevisionType type, bool bIsExecutable)
        {
            return type == EnumRevisionType.enSymLink
                ? SYMLINK_GIT_MODE
                : bIsExecutable ? "100755" : "100644";
        }

        private static void DownloadFileContent(
            uint orgId, RepId repId, string diskPath, long revId, Codice.CM.Common.SEID user)
        {
            // Nested Git paths may point to directories that do not exist on disk yet.
            Directory.CreateDirectory(Path.GetDirectoryName(diskPath));

            // FileMode.Create truncates any existing file at the path.
            using (var fs = new FileStream(
                diskPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                DataFromDB.WriteToStream(orgId, repId, revId, fs, user);
            }
        }

        private static RevisionInfo GetRevInfoInMovedDir(
            uint orgId, RepId repId, long headCsetId, Move move, string relativeCmPath)
        {
            // The destination tree is loaded once per directory move and reused for all of its
            // files.
            move.DstTree ??= DataQueryFactory.Get().GetChangesetTree(
                orgId, repId, headCsetId, false, move.Diff.DstPath,
                Constants.IMPLICIT_TRANSACTION);

            TreeNode node = FindNode.FindNodeForPath(
                relativeCmPath, move.DstTree, StringComparison.Ordinal);

            // A file under the moved directory that is missing from the head tree stops the whole
            // apply.
            if (node?.RevInfo == null)
            {
                throw new InvalidOperationException(
                    $"Revision not found in changeset {headCsetId} for path:"
                    + $"{move.Diff.DstPath}{relativeCmPath}");
            }

            return node.RevInfo;
        }

        // Receives the path relative to the Git repo top dir and makes sure it resolves
        // inside the repository directory.
        private static void ThrowIfUnsafeGitPath(string repoPath, string gitPath)
        {
            // GetFullPath folds ".." segments, so traversal is caught after normalisation.
            string resolvedPath = Path.GetFullPath(Path.Join(repoPath, gitPath));

            // Three checks: the prefix must match, the path must not be the repository root
            // itself, and a separator must follow the prefix so that a sibling such as "repo2" is
            // rejected. This assumes repoPath has no trailing separator.
            if (!resolvedPath.StartsWith(repoPath, StringComparison.Ordinal)
                || resolvedPath.Length == repoPath.Length
                || resolvedPath[repoPath.Length] != Path.DirectorySeparatorChar)
            {
                throw new InvalidOperationException(
                    "Path '" + gitPath + "' escapes the repository directory");
            }

            // The git directory holds the repository metadata and must never be touched
            // through a regular Git path, regardless of case.
            ReadOnlySpan<char> firstSegment = resolvedPath.AsSpan()[(repoPath.Length + 1)..];
            int separatorIndex = firstSegment.IndexOf(Path.DirectorySeparatorChar);
            ReadOnlySpan<char> firstSegmentName = separatorIndex < 0
                ? firstSegment
                : firstSegment[..separatorIndex];

            if (firstSegmentName.Equals(".git", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Path '" + gitPath + "' targets the git directory");
            }
        }

        private static string ToLowerHexSha(HashInfo hashInfo)
        {
            return Convert.ToHexString(hashInfo.Hash).ToLowerInvariant();
        }

        private class Pending
        {
            internal readonly List<GitIndexEntry> EntriesToAdd = new List<GitIndexEntry>();
            internal readonly List<string> GitPathsToRemove = new List<string>();
            internal readonly List<PendingLfsUpload> LfsUploads = new List<PendingLfsUpload>();
            internal readonly List<string> DiskPathsToHash = new List<string>();
            internal readonly List<GitIndexEntry> EntriesToHash = new List<GitIndexEntry>();
        }

        private class Move
        {
            internal DiffMoved Diff { get; init; }
            internal string GitDstPath { get; init; }
            internal bool SrcFound { get; set; }
            internal string OriginalSrcGitPath { get; set; }
            internal TreeNode DstTree { get; set; }

            internal Move(DiffMoved diff)
            {
                Diff = diff;
                GitDstPath = diff.DstPath[1..];
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("GitWorkspace");
    }
}
