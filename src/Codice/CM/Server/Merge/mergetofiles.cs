/*
 * Completes a server-side merge: it solves multi-file and file conflicts, promotes shelved file
 * revisions when the merge source is a shelve, assigns fresh repository ids to the resulting
 * revisions and uploads their contents. The helpers share three lists: solved conflicts, revisions
 * to upload and their temporary files. The helpers shown here append revisions and files in pairs,
 * so index i of one list matches index i of the other. Ids must be assigned before Upload, because
 * uploaded data is keyed by revision id. Temporary files are deleted whether the merge succeeds or
 * not, and solved conflicts reach the merge source only on success.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.Utils;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.CM.Server.Merge.MultiFile;
using System.IO;

namespace Codice.CM.Server.Merge
{
    internal static class MergeToFiles
    {
        /// <summary>
        /// Returns false as soon as either conflict solver gives up, and then leaves
        /// PreviousSolvedConflicts untouched. Exceptions propagate after the temporary files are
        /// deleted.
        /// </summary>
        internal static bool SolveFileConflictsAndPromoteShelveRevisions(
            uint orgId,
            MergeSource mergeSource,
            MultiFileMergeTreeResult multiFileResultConflicts,
            MergeTreeResult resultConflicts,
            Guid trId,
            SEID user,
            string clientMachine,
            IDataDecryptor decryptor,
            IDataEncryptor encryptor,
            IServerItemHandler itemHandler)
        {
            List<IntermediateFileConflict> solvedFileConflicts = new List<IntermediateFileConflict>();
            List<RevisionInfo> revInfoToUpload = new List<RevisionInfo>();
            List<string> filesToUpload = new List<string>();
            try
            {
                // The repository's hash algorithm is looked up once and used for every result
                // hash, so each result hash can be compared with the destination's stored hash.
                HashAlgorithmType hashAlgorithmType = GetRepositoryHashingAlgorithm.Get(orgId, mergeSource.repInfo.Id);

                if (!MergeToMultiFileConflicts.TryToSolveMultiFileConflicts(
                        multiFileResultConflicts,
                        solvedFileConflicts,
                        revInfoToUpload,
                        filesToUpload,
                        hashAlgorithmType))
                    return false;

                if (!MergeToFileConflicts.TryToSolveFileConflicts(
                        orgId,
                        resultConflicts.FileConflicts,
                        solvedFileConflicts,
                        revInfoToUpload,
                        filesToUpload,
                        hashAlgorithmType,
                        decryptor,
                        user))
                    return false;

                // Only shelve sources get their added and source-modified shelved files promoted;
                // conflict results were already queued above.
                if (IsShelveSource(mergeSource))
                {
                    PromoteShelveAddedFiles(
                        orgId,
                        resultConflicts.AddsToApply,
                        solvedFileConflicts,
                        revInfoToUpload,
                        filesToUpload,
                        hashAlgorithmType,
                        decryptor,
                        user);

                    PromoteShelveModifiedOnSourceFiles(
                        orgId,
                        resultConflicts.FilesModifiedOnSource,
                        solvedFileConflicts,
                        revInfoToUpload,
                        filesToUpload,
                        hashAlgorithmType,
                        decryptor,
                        user);
                }

                // Ids are assigned after every revision is queued, in one request sized by the
                // final count.
                SetNewRevisionIds(orgId, mergeSource.repInfo, revInfoToUpload, trId, user, clientMachine, itemHandler);
                MergeToResultFiles.Upload(orgId, mergeSource.repInfo, revInfoToUpload, filesToUpload, encryptor);
            }
            finally
            {
                // Deletes the queued result files on every exit, including after a successful
                // upload; files the solvers already discarded are not in this list.
                TmpFS.DeleteFiles(filesToUpload);
            }

            // The list is created only when absent, so existing entries are kept and the new ones
            // are appended after them.
            if (mergeSource.PreviousSolvedConflicts == null)
                mergeSource.PreviousSolvedConflicts = new MergeConflictArray();

            mergeSource.PreviousSolvedConflicts.AddRange(solvedFileConflicts);
            return true;
        }

        /// <summary>
        /// Size is the stream length and the hash covers the file from its start. The file is
        /// opened with ReadWrite sharing, so it can be read while another handle has it open for
        /// writing.
        /// </summary>
        internal static void CalcFileInfo(
            string filename,
            HashAlgorithmType hashAlgorithmType,
            out long size,
            out HashInfo hash)
        {
            FileStream file = new FileStream(
                filename,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);
            try
            {
                size = file.Length;
                hash = CalcHashCode(file, hashAlgorithmType);
            }
            finally
            {
                file.Close();
            }
        }

        /// <summary>
        /// Example: a source changeset id of -2 counts as a shelve, while -1 or any non-negative id
        /// does not.
        /// </summary>
        static bool IsShelveSource(MergeSource mergeSource)
        {
            return mergeSource.srcCsetId < -1;
        }

        static void PromoteShelveAddedFiles(
            uint orgId,
            List<DiffChanged> addsToApply,
            List<IntermediateFileConflict> solvedFileConflicts,
            List<RevisionInfo> revInfoToUpload,
            List<string> filesToUpload,
            HashAlgorithmType hashAlgorithmType,
            IDataDecryptor decryptor,
            SEID user)
        {
            // An add is promoted only when its revision is a shelved file revision; other adds are
            // left unchanged.
            foreach (DiffChanged addToApply in addsToApply)
            {
                if (IsShelveFileRevision(addToApply.RevInfo))
                {
                    PromoteShelveChange(
                        orgId,
                        addToApply,
                        solvedFileConflicts,
                        revInfoToUpload,
                        filesToUpload,
                        hashAlgorithmType,
                        decryptor,
                        user);
                }
            }
        }

        static void PromoteShelveModifiedOnSourceFiles(
            uint orgId,
            MergeConflictArray filesModifiedOnSource,
            List<IntermediateFileConflict> solvedFileConflicts,
            List<RevisionInfo> revInfoToUpload,
            List<string> filesToUpload,
            HashAlgorithmType hashAlgorithmType,
            IDataDecryptor decryptor,
            SEID user)
        {
            foreach (FileConflict modifiedOnSource in filesModifiedOnSource)
            {
                if (IsShelveFileRevision(modifiedOnSource.Src.RevInfo))
                {
                    // The cast throws InvalidCastException if a source-modified conflict's Src is
                    // not a DiffChanged.
                    PromoteShelveChange(
                        orgId,
                        (DiffChanged)modifiedOnSource.Src,
                        solvedFileConflicts,
                        revInfoToUpload,
                        filesToUpload,
                        hashAlgorithmType,
                        decryptor,
                        user);
                }
            }
        }

        /// <summary>
        /// Turns a shelved revision into an uploadable one. Its content is decrypted into a
        /// temporary file, a clone of its revision gets a recomputed size and hash, and a solved
        /// conflict pairs the shelve change with a Modified result diff.
        /// </summary>
        static void PromoteShelveChange(
            uint orgId,
            DiffChanged src,
            List<IntermediateFileConflict> solvedFileConflicts,
            List<RevisionInfo> revInfoToUpload,
            List<string> filesToUpload,
            HashAlgorithmType hashAlgorithmType,
            IDataDecryptor decryptor,
            SEID user)
        {
            string tmpFile = DataFromDB.DecryptAndWriteToTemporaryFileWithExtension(
                orgId,
                src.RevInfo.RepId,
                src.RevInfo.Id,
                string.Empty,
                decryptor,
                user);
            // The file is queued right away, so the caller's finally block deletes it even if a
            // later step throws; the revision is queued next, which keeps both upload lists
            // aligned.
            filesToUpload.Add(tmpFile);

            RevisionInfo resultRevisionInfo = RevisionInfoCloner.CloneRevision(src.RevInfo);
            revInfoToUpload.Add(resultRevisionInfo);
            CalcFileInfo(tmpFile, hashAlgorithmType, out resultRevisionInfo.Size, out resultRevisionInfo.Hash);

            // The result diff is a Modified node built on the shelve change's base revision, or on
            // its own revision when it has no base.
            DiffChanged resultDiff = new DiffChanged(
                src.Base ?? src.RevInfo,
                -1,
                src.Path,
                src.ParentItemId,
                Difference.DiffNodeStatus.Modified);

            IntermediateFileConflict solvedConflict = new IntermediateFileConflict(src, resultDiff);
            solvedConflict.SetResultRevision(resultRevisionInfo);
            solvedFileConflicts.Add(solvedConflict);
        }

        /// <summary>
        /// A revision counts as shelved only when it exists, has branch id -1 and is not a
        /// directory, so shelved directories are never promoted.
        /// </summary>
        static bool IsShelveFileRevision(RevisionInfo revInfo)
        {
            if (revInfo == null)
                return false;

            if (revInfo.BranchId != -1)
                return false;

            return revInfo.Type != EnumRevisionType.enDirectory;
        }

        static void SetNewRevisionIds(
            uint orgId,
            RepositoryInfo repInfo,
            List<RevisionInfo> revInfoToUpload,
            Guid trId,
            SEID user,
            string clientMachine,
            IServerItemHandler itemHandler)
        {
            // With nothing queued, no ids are requested at all.
            if (revInfoToUpload.Count == 0)
                return;

            List<long> newIds = itemHandler.GetNewRepositoryIds(orgId, repInfo.Id, revInfoToUpload.Count, trId, user, clientMachine);

            // Ids are assigned by position. Example: with three queued revisions,
            // revInfoToUpload[0] gets newIds[0], and so on up to index 2.
            for (int i = 0; i < revInfoToUpload.Count; i++)
            {
                revInfoToUpload[i].Id = newIds[i];
            }
        }

        static HashInfo CalcHashCode(FileStream file, HashAlgorithmType hashAlgorithmType)
        {
            // The hash is stored together with its algorithm type, so the value records how it was
            // computed.
            return new HashInfo(hashAlgorithmType, CryptoServices.ComputeHash(
                hashAlgorithmType, file));
        }
    }
}
