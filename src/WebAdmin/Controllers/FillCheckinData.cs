/*
 * Fills checkin data on the nodes of a changed tree from uploaded file records: for each data id,
 * the node at the matching path gets its new revision id, size and content hash. Stored upload
 * info for all ids is loaded in one query. A stored hash is reused when it already uses the
 * algorithm chosen for the path; otherwise the hash is recomputed from the stored revision data
 * and written back. Ids whose data is absent, incomplete or unreadable are gathered in one list,
 * and once the loop ends a single MissingDataException reports them all.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Checkin;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.Utils;


namespace WebAdmin.Controllers {
    static class FillCheckinData
    {
        /// <summary>
        /// dataIds and paths are parallel lists, since entry i of each describes the same file, so
        /// paths needs at least as many entries as dataIds.
        /// </summary>
        internal static void Fill(
            uint orgId,
            RepId repId,
            List<Guid> dataIds,
            List<string> paths,
            HashAlgorithmFilter hashAlgorithmFilter,
            StringComparison nameComparison,
            ChangedNode chgTree,
            SEID user)
        {
            // With no ids, returns before any data store query is made.
            if (dataIds.Count == 0)
            {
                return;
            }

            Dictionary<Guid, FileToUploadInfo> docInfoIndexedById = DataQueryFactory.Get().GetFilesToUploadInfoIndexedById(orgId, repId, dataIds);

            List<MissingData> listOfIdsMissingInChunks = new(capacity: dataIds.Count);
            for (int i = 0; i < dataIds.Count; ++i)
            {
                HashAlgorithmType hashAlgorithmType = hashAlgorithmFilter.GetHashAlgorithmType(paths[i]);

                ChangedNode node = FindChangedNode.FindNodeForPath(paths[i].AsSpan(), chgTree, nameComparison);

                // empty file doesn't have any chunks/data
                if (dataIds[i] == Guid.Empty)
                {
                    node.CheckinData.Size = 0;
                    node.CheckinData.Hash =
                        new HashInfo(hashAlgorithmType, CryptoServices.GetHashForEmptyContent(hashAlgorithmType));
                    continue;
                }

                // Remove both looks up and consumes the entry, so if an id appears twice only its
                // first occurrence finds the info and later ones are recorded as missing. Info
                // that exists but is not complete is recorded as missing too.
                if (!docInfoIndexedById.Remove(dataIds[i], out FileToUploadInfo docInfo) || !docInfo.IsComplete)
                {
                    // No segment index is known here, so the default value is passed.
                    listOfIdsMissingInChunks.Add(new MissingData(dataIds[i], default));
                    continue;
                }

                node.CheckinData.NewId = docInfo.NewRevisionId;
                node.CheckinData.Size = docInfo.TotalSize;
                // Calculate may append this file's id to listOfIdsMissingInChunks and return
                // HashInfo.Empty; the node then holds the empty hash, but the exception below
                // still aborts the fill.
                node.CheckinData.Hash =
                    CalculateHash.Calculate(orgId, repId, docInfo, hashAlgorithmType, listOfIdsMissingInChunks, user);
            }

            if (listOfIdsMissingInChunks.Count == 0)
            {
                return;
            }

            // Thrown only after the loop, so one exception lists every missing id rather than just
            // the first.
            throw new MissingDataException(listOfIdsMissingInChunks);
        }

        static class CalculateHash
        {
            internal static HashInfo Calculate(
                uint orgId,
                RepId repId,
                FileToUploadInfo uploadedFileInfo,
                HashAlgorithmType hashAlgorithmType,
                List<MissingData> missingDataList,
                SEID user)
            {
                // A stored hash is reused only when it has a nonzero byte and was made with the
                // algorithm required for this path; a stored hash made with a different algorithm
                // forces a recomputation.
                if (IsHashSet(uploadedFileInfo.Hash) && uploadedFileInfo.Hash.HashAlgorithm == hashAlgorithmType)
                {
                    return uploadedFileInfo.Hash;
                }

                HashInfo revisionDataHash;
                try
                {
                    revisionDataHash = RecalculateExistingRevisionHash.TryRecalculate(
                        orgId,
                        repId,
                        uploadedFileInfo.NewRevisionId,
                        uploadedFileInfo.TotalSize,
                        hashAlgorithmType,
                        user,
                        out ulong missingSegment
                    );

                    // An empty result means a segment of the revision could not be read; its index
                    // is recorded so the report shows which part is missing.
                    if (revisionDataHash.IsEmpty)
                    {
                        missingDataList.Add(new MissingData(uploadedFileInfo.Id, (int)missingSegment));
                        return HashInfo.Empty;
                    }
                }
                catch (Exception)
                {
                    // Any failure during recomputation, such as externally stored data, is
                    // recorded without a segment index.
                    missingDataList.Add(new MissingData(uploadedFileInfo.Id, default));
                    return HashInfo.Empty;
                }

                // The recomputed hash is persisted with the size, so a later call for this upload
                // can take the reuse path above.
                DataStoreFactory.Get().UpdateFileToUploadTotalSizeAndHash(
                    orgId,
                    repId,
                    uploadedFileInfo.Id,
                    uploadedFileInfo.TotalSize,
                    revisionDataHash,
                    SystemDateTime.GetFullTimestamp());

                return revisionDataHash;
            }

            /// <summary>
            /// A hash counts as unset when it is empty or every one of its bytes is zero.
            /// </summary>
            static bool IsHashSet(HashInfo hash)
            {
                if (hash.IsEmpty)
                {
                    return false;
                }

                foreach (byte b in hash.Hash)
                {
                    if (b == 0)
                    {
                        continue;
                    }

                    return true;
                }

                return false;
            }
        }
    }
}
