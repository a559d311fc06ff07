/*
 * Solves text file conflicts on the server by merging each conflict's base, source and destination
 * contents into a temporary result file, then recording that file as a new result revision.
 * TryToSolveFileConflicts drives the loop and calls SolveFileConflict. SolveFileConflict unrolls a
 * chain of composed conflicts and merges them innermost first, and each intermediate result
 * becomes a contributor to the next merge. ContributorFiles caches one temporary file per revision
 * id, fetched through IRevisionContent, and deletes them all once a conflict is done. MergeFiles
 * uses a semantic merge when the file extension maps to a language and a plain three-way text
 * merge otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.Utils;
using Codice.LogWrapper;
using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Merge;
using FileConflict = Codice.CM.Common.Merge.FileConflict;
using Codice.CM.SemanticMerge;

namespace Codice.CM.Server.Merge
{
    public static class MergeToFileConflicts
    {
        /// <summary>
        /// Processes the conflicts in order and returns false at the first one that is not a text
        /// or symlink conflict, or that cannot be merged. Conflicts handled before that point stay
        /// in the three output lists, so on false the caller holds partial results. revInfoToUpload
        /// and filesToUpload are extended together, so equal indexes refer to the same revision and
        /// file.
        /// </summary>
        internal static bool TryToSolveFileConflicts(
            uint orgId,
            MergeConflictArray fileConflicts,
            List<IntermediateFileConflict> solvedFileConflicts,
            List<RevisionInfo> revInfoToUpload,
            List<string> filesToUpload,
            HashAlgorithmType hashAlgorithmType,
            IDataDecryptor decryptor,
            SEID user)
        {
            // One RevisionContent serves all conflicts, so every contributor is read with the same
            // decryptor and user.
            RevisionContent revContent = new RevisionContent(decryptor, user);
            foreach (FileConflict fileConflict in fileConflicts)
            {
                if (!IsTextFileConflict(fileConflict))
                    return false;

                // This method owns the result file until it is handed to filesToUpload; every path
                // that does not hand it over deletes it.
                string resultFile = TempPath.GetTempFilePath();

                if (!SolveFileConflict(orgId, fileConflict, resultFile, revContent))
                {
                    TmpFS.DeleteFile(resultFile);
                    return false;
                }

                // Building the solved conflict computes the result hash, which the next check
                // needs.
                IntermediateFileConflict solvedConflict = BuildIntermediateFileConflict(fileConflict, resultFile, hashAlgorithmType);
                solvedFileConflicts.Add(solvedConflict);

                // When the merge reproduces the destination content exactly, the conflict is still
                // recorded as solved. Nothing new needs storing, so the temporary file is dropped
                // and no revision is queued for upload.
                if (solvedConflict.ResultRevision.Hash.Equals(fileConflict.Dst.RevInfo.Hash))
                {
                    TmpFS.DeleteFile(resultFile);
                    continue;
                }

                revInfoToUpload.Add(solvedConflict.ResultRevision);
                filesToUpload.Add(resultFile);
            }
            return true;
        }

        /// <summary>
        /// The result revision is a clone of the destination revision with comment and GUID cleared
        /// and size and hash recomputed from the merged file. Its Id stays as cloned; only
        /// revisions queued for upload later receive new repository ids.
        /// </summary>
        internal static IntermediateFileConflict BuildIntermediateFileConflict(
            FileConflict fileConflict,
            string resultFile,
            HashAlgorithmType hashAlgorithmType)
        {
            RevisionInfo resultRevisionInfo = RevisionInfoCloner.CloneRevision(fileConflict.Dst.RevInfo);

            resultRevisionInfo.Comment = string.Empty;
            resultRevisionInfo.GUID = Guid.Empty;

            MergeToFiles.CalcFileInfo(resultFile, hashAlgorithmType, out resultRevisionInfo.Size, out resultRevisionInfo.Hash);

            IntermediateFileConflict intermediateFileConflict = new IntermediateFileConflict(fileConflict);
            intermediateFileConflict.SetResultRevision(resultRevisionInfo);
            return intermediateFileConflict;
        }

        /// <summary>
        /// Returns true only after merging into resultFile a conflict in the chain that has no
        /// result revision; that conflict ends the walk. A chain whose conflicts all carry result
        /// revisions ends with false, and so does any missing contributor. resultFile is not
        /// deleted here, because the caller owns it.
        /// </summary>
        public static bool SolveFileConflict(
            uint orgId,
            FileConflict fileConflict,
            string resultFile,
            IRevisionContent revContent)
        {
            // Contributors are keyed by revision id for the destination item and repository. The
            // same instance serves every step of the chain, so intermediate results can be looked
            // up by id.
            ContributorFiles contributors = new ContributorFiles(
                fileConflict.GetRepId(),
                fileConflict.Dst.RevInfo.ItemId,
                fileConflict.Dst.Path,
                revContent);
            try
            {
                // The extension of the source path, not the destination path, selects the merge
                // language for every step.
                string extension = Path.GetExtension(fileConflict.SrcDiff.Path);

                // Example: for a conflict A whose Composed is B, whose Composed is C, the stack
                // pops C, then B, then A, so the innermost conflict is merged first.
                Stack<FileConflict> fileMerges = GetFileMerges(fileConflict);

                while (fileMerges.Count > 0)
                {
                    FileConflict partialConflict = fileMerges.Pop();

                    string baseFilePath;
                    if (!contributors.TryGetContributor(orgId, partialConflict.Base.Id, out baseFilePath))
                        return false;

                    string srcFilePath;
                    if (!contributors.TryGetContributor(orgId, partialConflict.Src.RevInfo.Id, out srcFilePath))
                        return false;

                    string dstFilePath;
                    if (!contributors.TryGetContributor(orgId, partialConflict.Dst.RevInfo.Id, out dstFilePath))
                        return false;

                    RevisionInfo resultRevision = GetResultRevision(partialConflict);
                    if (resultRevision == null)
                        return MergeFiles(baseFilePath, srcFilePath, dstFilePath, resultFile, extension);

                    // An intermediate step writes to its own temporary file and registers it under
                    // the step's result revision id. A later step whose base, source or
                    // destination is that revision then reads this merged content instead of
                    // fetching it.
                    string intermediateFilePath = TempPath.GetTempFilePath();

                    // Registering before merging puts the file under contributors.Delete even when
                    // the merge below fails.
                    contributors.AddContributor(resultRevision.Id, intermediateFilePath);

                    if (!MergeFiles(baseFilePath, srcFilePath, dstFilePath, intermediateFilePath, extension))
                        return false;
                }
                return false;
            }
            finally
            {
                // Deletes every fetched and intermediate contributor file on every exit, including
                // exceptions; resultFile is never registered, so it survives.
                contributors.Delete();
            }
        }

        /// <summary>
        /// A plain FileConflict yields null, which marks the final merge step. An
        /// IntermediateFileConflict must already carry its result revision, which the assertion
        /// checks.
        /// </summary>
        static RevisionInfo GetResultRevision(FileConflict conflict)
        {
            IntermediateFileConflict intermediateConf = conflict as IntermediateFileConflict;
            if (intermediateConf == null)
                return null;

            CmAssert.AssertIsNotNull(intermediateConf.ResultRevision);
            return intermediateConf.ResultRevision;
        }

        static Stack<FileConflict> GetFileMerges(FileConflict fileConflict)
        {
            Stack<FileConflict> conflictStack = new Stack<FileConflict>();

            // Follows the Composed links until null, pushing the outer conflict first so it is
            // popped last.
            for (; fileConflict != null; fileConflict = fileConflict.Composed)
            {
                conflictStack.Push(fileConflict);
            }

            return conflictStack;
        }

        /// <summary>
        /// Returns the merge tool's success flag; both merge paths compare lines ignoring
        /// end-of-line differences.
        /// </summary>
        static bool MergeFiles(
            string baseFile,
            string srcFile,
            string dstFile,
            string resultFile,
            string extension)
        {
            // Extensions with no known language map to Language.None and go straight to the text
            // merge.
            Tree.Language customLanguage = LanguageGetter.GetLanguage(extension);

            if (customLanguage == Tree.Language.None)
                return Automatic3WayMerge.Merge(
                    baseFile, srcFile, dstFile, resultFile, ComparisonMethodTypes.IgnoreEol);

            // Any exception from the semantic merge is logged and the same files are retried with
            // the text merge, so a semantic failure by itself does not abort conflict solving.
            try
            {
                return AutomaticSemanticMerge.Merge(
                                                     baseFile,
                                                     srcFile,
                                                     dstFile,
                                                     resultFile,
                                                     customLanguage,
                                                     ComparisonMethodTypes.IgnoreEol,
                                                     new TextComparer.Settings(4, true));
            }
            catch (Exception ex)
            {
                // Fallback to 3-way merge
                mLog.ErrorFormat(
                    "Semantic merge failed. Fallback to text merge. Exception message: {0} ",
                    ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);

                return Automatic3WayMerge.Merge(
                    baseFile, srcFile, dstFile, resultFile, ComparisonMethodTypes.IgnoreEol);
            }
        }

        /// <summary>
        /// Only the source revision's type is checked, and a missing source revision is rejected.
        /// </summary>
        static bool IsTextFileConflict(FileConflict fileConflict)
        {
            if (fileConflict.Src.RevInfo == null)
                return false;

            return fileConflict.Src.RevInfo.Type == EnumRevisionType.enTextFile
                || fileConflict.Src.RevInfo.Type == EnumRevisionType.enSymLink;
        }

        /// <summary>
        /// Maps revision ids to temporary files holding their content, and owns those files until
        /// Delete is called.
        /// </summary>
        class ContributorFiles
        {
            internal ContributorFiles(
                RepId repId,
                long itemId,
                string itemPath,
                IRevisionContent revContent)
            {
                mRepId = repId;
                mItemId = itemId;
                mItemPath = itemPath;
                mRevContent = revContent;
            }

            /// <summary>
            /// Checks the cache first, then fetches non-negative ids through the revision content
            /// reader and caches the file. Example: if step one fetched base revision 10 and step
            /// two also names revision 10, the same file is reused without another read.
            /// </summary>
            internal bool TryGetContributor(
                uint orgId,
                long revId,
                out string filePath)
            {
                if (mFilesByRevId.TryGetValue(revId, out filePath))
                    return true;

                // Negative ids are never fetched from storage. They resolve only when
                // AddContributor registered them earlier; otherwise the lookup fails with an error
                // log.
                if (revId < 0)
                {
                    mLog.ErrorFormat(
                        "The virtual contributor for '{0}' (itemId:{1}) "
                        + "at repository {2} is not available.",
                        mItemPath,
                        mItemId,
                        mRepId);

                    return false;
                }

                filePath = mRevContent.WriteToTemporaryFile(
                    orgId,
                    mRepId,
                    revId);

                // A null path means the revision data was not found. It is logged at debug level
                // and nothing is cached, so a later call for the same id tries again.
                if (filePath == null)
                {
                    mLog.DebugFormat(
                        "The revision data for revisionId {0} for'{1}' "
                        + "(itemId:{2})"
                        + "at repository {3} cannot be found",
                        revId,
                        mItemPath,
                        mItemId,
                        mRepId);

                    return false;
                }

                mFilesByRevId[revId] = filePath;
                return true;
            }

            /// <summary>
            /// Registers a file the caller produced, so later lookups and Delete treat it like a
            /// fetched contributor.
            /// </summary>
            internal void AddContributor(long revId, string filePath)
            {
                mFilesByRevId[revId] = filePath;
            }

            internal void Delete()
            {
                foreach (string revContributor in mFilesByRevId.Values)
                    TmpFS.DeleteFile(revContributor);
            }

            readonly RepId mRepId;
            readonly long mItemId;
            readonly string mItemPath;
            readonly IRevisionContent mRevContent;

            /// <summary>
            /// Revision id to temporary file path; Delete removes every file listed here.
            /// </summary>
            Dictionary<long, string> mFilesByRevId = new Dictionary<long, string>();
        }

        /// <summary>
        /// Reads revision content from the database through DataFromDB, decrypting it with the
        /// given decryptor on behalf of the given user.
        /// </summary>
        class RevisionContent : IRevisionContent
        {
            internal RevisionContent(IDataDecryptor decryptor, SEID user)
            {
                mDecryptor = decryptor;
                mUser = user;
            }

            string IRevisionContent.WriteToTemporaryFile(
                uint orgId,
                RepId repId,
                long revId)
            {
                return DataFromDB.DecryptAndWriteToTemporaryFileWithExtension(
                    orgId,
                    repId,
                    revId,
                    string.Empty,
                    mDecryptor,
                    mUser);
            }

            readonly IDataDecryptor mDecryptor;
            readonly SEID mUser;
        }

        /// <summary>
        /// Reads a revision into a temporary file and returns its path. ContributorFiles treats a
        /// null return as data not found.
        /// </summary>
        public interface IRevisionContent
        {
            string WriteToTemporaryFile(uint orgId, RepId repId, long revId);
        }

        /// <summary>
        /// The logger is named MergeToFiles, so messages from this class appear under that name.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("MergeToFiles");
    }
}
