/*
 * Checks whether the file revisions of one or more repositories have their blob data, either in
 * the local blob index or in a Google Cloud Storage bucket, and prints the results to the console.
 * Every check first filters the revisions down to consistent, non-empty ones, then compares them
 * against a source of existing data. ReportMissingData prints each missing revision and a total,
 * then walks the head tree of each branch to count its affected files. The cloud entry points
 * accept either a single repository folder or a folder containing several, and build one throttled
 * storage client per repository from "key=value" settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using Google.Cloud.Storage.V1;
using Google.Apis.Auth.OAuth2;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Server;

using DatalayerFs;
using DatalayerFs.Cloud;
using DatalayerFs.Cloud.Google;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Tree;

using Object = Google.Apis.Storage.v1.Data.Object;

namespace Codice.CM.Loader.JetTool
{
    /// <summary>
    /// Stateless helpers; every check reads repository files from disk on each call and writes only
    /// to the console.
    /// </summary>
    internal static class RevisionDataIntegrity
    {
        /// <summary>
        /// Local check in three steps: filter the revisions, compare them against the blob index,
        /// then report. The report needs both lists because it prints missing versus total counts.
        /// </summary>
        internal static void CheckMissingDataForRevisions(string repBasePath)
        {
            List<RevisionRow> nonEmptyFileRevisions = GetNotEmptyFileRevisions(repBasePath);

            List<RevisionRow> fileRevisionsWithMissingData = GetFileRevisionsWithMissingData(nonEmptyFileRevisions, repBasePath);

            ReportMissingData(repBasePath, nonEmptyFileRevisions, fileRevisionsWithMissingData);
        }

        internal static void CheckMissingRevisionDataForCloud(
            string basePath, uint orgId, string cloudProvider, string[] providerSettings)
        {
            // The path is made absolute before deciding whether it is one repository folder or a
            // parent whose repositories are each checked in turn.
            basePath = Path.GetFullPath(basePath);

            if (RepositoryBasePath.IsRepositoryPath(basePath))
            {
                CheckRepositoryMissingRevisionDataForCloud(basePath, orgId, cloudProvider, providerSettings);
                return;
            }

            List<string> repositories = RepositoryBasePath.GetRepositoryPathsFromBasePath(basePath);

            if (repositories.Count == 0)
            {
                Console.Write("No repository found on '{0}'", basePath);
                return;
            }

            foreach (string repBasePath in repositories)
            {
                CheckRepositoryMissingRevisionDataForCloud(repBasePath, orgId, cloudProvider, providerSettings);
            }
        }

        /// <summary>
        /// Loads all revision rows plus the ids present in the revision and changeset indexes. A
        /// row is kept only if its id is indexed, its changeset is indexed, and both Type and Size
        /// are nonzero. The first two failures print a message; the last two drop the row silently.
        /// The order of the input list is preserved.
        /// </summary>
        internal static List<RevisionRow> GetNotEmptyFileRevisions(string repBasePath)
        {
            List<RevisionRow> revisions = Revision.LoadRevisions(repBasePath);
            HashSet<int> indexRevIds = Revision.LoadIndexedRevisionIds(repBasePath);
            HashSet<int> indexCsIds = Changeset.LoadIndexedChangesetIds(repBasePath);

            List<RevisionRow> nonEmptyFileRevisions = new List<RevisionRow>();

            foreach (RevisionRow rev in revisions)
            {
                if (!indexRevIds.Contains(rev.Id))
                {
                    Console.WriteLine("The revision id: {0} is in the data file but not in the index file.", rev.Id);
                    continue;
                }

                if (!indexCsIds.Contains(rev.ChangesetId))
                {
                    Console.WriteLine("The changeset of the revision doesn't exist id: {0} (cs:{1}).",
                        rev.Id, rev.ChangesetId);
                    continue;
                }

                if (rev.Type == 0)
                    continue;

                if (rev.Size == 0)
                    continue;

                nonEmptyFileRevisions.Add(rev);
            }

            return nonEmptyFileRevisions;
        }

        /// <summary>
        /// Per-branch summary of a head tree walk: how many file entries were reached and how many
        /// of them lack data.
        /// </summary>
        private struct BranchImpact
        {
            internal readonly int BrId;
            internal readonly DateTime HeadDate;
            internal readonly int TotalFiles;
            internal readonly int AffectedFiles;

            internal BranchImpact(int brId, DateTime headDate, int totalFiles, int affectedFiles)
            {
                BrId = brId;
                HeadDate = headDate;
                TotalFiles = totalFiles;
                AffectedFiles = affectedFiles;
            }
        }
        /// <summary>
        /// The revision id is used as the blob object id, so a revision lacks data when its id is
        /// absent from the blob index. A hash set keeps the lookup linear in both lists.
        /// </summary>
        internal static List<RevisionRow> GetFileRevisionsWithMissingData(
            List<RevisionRow> nonEmptyFileRevisions, string repBasePath)
        {
            List<BlobIndex> blobIndexes = Blob.LoadIndex(repBasePath);

            HashSet<int> indexedBlobs = new HashSet<int>();
            foreach (BlobIndex blobIndex in blobIndexes)
            {
                indexedBlobs.Add(blobIndex.ObjectId);
            }

            List<RevisionRow> fileRevisionsWithMissingData = new List<RevisionRow>();
            foreach (RevisionRow rev in nonEmptyFileRevisions)
            {
                if (!indexedBlobs.Contains(rev.Id))
                {
                    fileRevisionsWithMissingData.Add(rev);
                }
            }

            return fileRevisionsWithMissingData;
        }

        /// <summary>
        /// Same dispatch as CheckMissingRevisionDataForCloud, but each repository gets a blob size
        /// check instead of an existence check.
        /// </summary>
        internal static void CheckSmallFilesDataSizeForCloud(
            string basePath, uint orgId, string cloudProvider, string[] providerSettings)
        {
            basePath = Path.GetFullPath(basePath);

            if (RepositoryBasePath.IsRepositoryPath(basePath))
            {
                CheckRepositorySmallFilesDataSizeForCloud(basePath, orgId, cloudProvider, providerSettings);
                return;
            }

            List<string> repositories = RepositoryBasePath.GetRepositoryPathsFromBasePath(basePath);

            if (repositories.Count == 0)
            {
                Console.Write("No repository found on '{0}'", basePath);
                return;
            }

            foreach (string repBasePath in repositories)
            {
                CheckRepositorySmallFilesDataSizeForCloud(repBasePath, orgId, cloudProvider, providerSettings);
            }
        }

        private static void CheckRepositorySmallFilesDataSizeForCloud(
            string repBasePath, uint orgId, string cloudProvider, string[] providerSettings)
        {
            Console.WriteLine("Analyzing repository '{0}'...", repBasePath);

            // The client and its 100-slot semaphore are built once per repository and shared by
            // all of its chunks.
            var getSizeOnCloud = BuildGetSizeOnCloudFromProviderSettings(cloudProvider, providerSettings);

            // The repository id is parsed from the text after the first "rep_" in the path; for
            // example, ".../rep_42" yields "42".
            RepId repId = RepIdFromString.Get(repBasePath[
                (repBasePath.IndexOf("rep_") + "rep_".Length)..]);

            // Revisions are sent in chunks of 2000, and each chunk waits for all its requests to
            // finish. With 4500 revisions the chunks are 2000, 2000 and 500. The loop ends once
            // Skip has moved past the end of the list.
            IEnumerable<RevisionRow> smallFileRevisions = GetSmallFileRevisions(repBasePath);
            while (smallFileRevisions.Any())
            {
                CheckSmallFilesChunkDataSizeForCloud(
                    orgId, repId,
                    smallFileRevisions.Take(2000).ToList(),
                    getSizeOnCloud);

                smallFileRevisions = smallFileRevisions.Skip(2000);
            }
        }

        private static void CheckSmallFilesChunkDataSizeForCloud(
            uint orgId, RepId repId,
            List<RevisionRow> smallFileRevs,
            GetDataSizeOnGoogle getSizeOnCloud)
        {
            // Only segment 0 of each revision is queried. The returned list is in input order, so
            // entry i belongs to smallFileRevs[i].
            var getSegmentsSizeTask = getSizeOnCloud.GetForSegments(
                orgId,
                repId,
                smallFileRevs.Select(r => new DataObjIdPlusSegment(r.Id, 0)).ToList(),
                CancellationToken.None);

            for (int i = 0; i < smallFileRevs.Count; i++)
            {
                var revRow = smallFileRevs[i];

                // Only a cloud blob larger than the recorded size is reported. A missing blob
                // comes back as 0, so it never triggers this message.
                if (revRow.Size < getSegmentsSizeTask[i])
                {
                    Console.WriteLine($"Unxpected data size for revision {revRow.Id} " +
                        $"(Revision size: {revRow.Size} bytes, Blob data size: {getSegmentsSizeTask[i]} bytes)");
                }
            }
        }

        private static GetDataSizeOnGoogle BuildGetSizeOnCloudFromProviderSettings(string cloudProvider, string[] providerSettings)
        {
            // Each setting is split on '='. An entry without '=' throws at x[1], and a repeated
            // key throws from ToDictionary. A value containing '=' keeps only the part before its
            // second '='. Parsing happens before the provider name is checked.
            var providerDetails = providerSettings
                .Select(x => x.Split('='))
                .ToDictionary(x => x[0], x => x[1]);

            // Ordinal, case-sensitive comparison, so only the exact text "google" is accepted.
            if (!cloudProvider.Equals("google"))
                throw new NotSupportedException("Only google provider is currently supported");

            // A missing "--keyfile" or "--bucket" entry throws KeyNotFoundException.
            GoogleCredential credential = GoogleCredential.FromFile(providerDetails["--keyfile"]);
            StorageClient storage = GoogleConstants.BuildStorageClient(credential, GetCloudBaseUri());

            // The semaphore allows at most 100 concurrent metadata requests across every chunk
            // that uses this instance.
            return new GetDataSizeOnGoogle(providerDetails["--bucket"], new SemaphoreSlim(100), storage);
        }

        /// <summary>
        /// The cloudbaseuri of the server's jet.conf, which the datalayer's Google provider takes
        /// too; empty for the storage host.
        /// </summary>
        private static string GetCloudBaseUri()
        {
            // The configuration file is parsed again on every call, which happens once per client
            // that is built.
            return FsConfParser.ParseFile(ServerConf.Get().GetFsConfFilePath(),
                DefaultJetStorageDirectoryPath.Get()).CloudBaseUri;
        }

        /// <summary>
        /// Applies the same filters as GetNotEmptyFileRevisions and also drops rows above 4 * 1024
        /// * 1024 = 4194304 bytes; a row of exactly 4194304 bytes is kept.
        /// </summary>
        private static List<RevisionRow> GetSmallFileRevisions(string repBasePath)
        {
            List<RevisionRow> revisions = Revision.LoadRevisions(repBasePath);
            HashSet<int> indexRevIds = Revision.LoadIndexedRevisionIds(repBasePath);
            HashSet<int> indexCsIds = Changeset.LoadIndexedChangesetIds(repBasePath);

            List<RevisionRow> smallFileRevisions = new List<RevisionRow>();

            foreach (RevisionRow rev in revisions)
            {
                if (!indexRevIds.Contains(rev.Id))
                {
                    Console.WriteLine("The revision id: {0} is in the data file but not in the index file.", rev.Id);
                    continue;
                }

                if (!indexCsIds.Contains(rev.ChangesetId))
                {
                    Console.WriteLine("The changeset of the revision doesn't exist id: {0} (cs:{1}).",
                        rev.Id, rev.ChangesetId);
                    continue;
                }

                if (rev.Type == 0)
                    continue;

                if (rev.Size == 0)
                    continue;

                if (rev.Size > 4 * 1024 * 1024)
                    continue;

                smallFileRevisions.Add(rev);
            }

            return smallFileRevisions;
        }

        /// <summary>
        /// Cloud counterpart of CheckMissingDataForRevisions for one repository. The revision list
        /// is filtered locally, then checked against the bucket, and the same report is printed.
        /// </summary>
        private static void CheckRepositoryMissingRevisionDataForCloud(
            string repBasePath,
            uint orgId,
            string cloudProvider,
            string[] providerSettings)
        {
            Console.WriteLine("Analyzing repository '{0}'...", repBasePath);

            var existOnCloud = BuildExistOnCloudFromProviderSettings(cloudProvider, providerSettings);

            List<RevisionRow> nonEmptyFileRevisions = GetNotEmptyFileRevisions(repBasePath);

            RepId repId = RepIdFromString.Get(repBasePath[
                (repBasePath.IndexOf("rep_") + "rep_".Length)..]);

            List<RevisionRow> fileRevisionsWithMissingData = GetFileRevisionWinMissingDataOnCloud(
                orgId,
                repId,
                nonEmptyFileRevisions,
                existOnCloud);

            ReportMissingData(repBasePath, nonEmptyFileRevisions, fileRevisionsWithMissingData);
        }

        /// <summary>
        /// Parses the settings and builds the client the same way as
        /// BuildGetSizeOnCloudFromProviderSettings, including the same exceptions, but returns an
        /// existence checker limited to 100 concurrent operations.
        /// </summary>
        private static IExistOnCloud BuildExistOnCloudFromProviderSettings(string cloudProvider, string[] rawProviderSettings)
        {
            var providerDetails = rawProviderSettings
                .Select(x => x.Split('='))
                .ToDictionary(x => x[0], x => x[1]);

            if (!cloudProvider.Equals("google"))
                throw new NotSupportedException("Only google provider is currently supported");

            GoogleCredential credential = GoogleCredential.FromFile(providerDetails["--keyfile"]);
            StorageClient storage = GoogleConstants.BuildStorageClient(credential, GetCloudBaseUri());

            return new ExistsOnGoogle(
                null,
                providerDetails["--bucket"],
                new Throttle(100),
                storage);
        }

        private static List<RevisionRow> GetFileRevisionWinMissingDataOnCloud(
            uint orgId,
            RepId repId,
            List<RevisionRow> nonEmptyFileRevisions,
            IExistOnCloud existOnCloud)
        {
            // Every candidate id, widened to long, is sent in a single call. The int ids below are
            // compared against this set of longs through implicit widening.
            HashSet<long> existingRevIds = existOnCloud.GetExistingRevisions(
                orgId,
                repId,
                nonEmptyFileRevisions.Select(r => (long)r.Id).ToList());

            List<RevisionRow> fileRevisionsWithMissingData = new List<RevisionRow>();
            foreach (RevisionRow rev in nonEmptyFileRevisions)
            {
                if (!existingRevIds.Contains(rev.Id))
                {
                    fileRevisionsWithMissingData.Add(rev);
                }
            }

            return fileRevisionsWithMissingData;
        }

        /// <summary>
        /// Prints each missing revision and the total. If any are missing, walks the head tree of
        /// each eligible branch and lists the affected branches with their full names. Changesets
        /// with negative ids do not lower the minimum used to skip branches. For example, missing
        /// revisions in changesets 5, 9 and -3 give a minimum of 5, so a branch whose head is
        /// changeset 4 is skipped. If every missing revision has a negative changeset id, the
        /// minimum stays int.MaxValue and every branch is skipped.
        /// </summary>
        private static void ReportMissingData(
            string repBasePath,
            List<RevisionRow> nonEmptyFileRevisions,
            List<RevisionRow> fileRevisionsWithMissingData)
        {
            HashSet<int> revIdsWithMissingData = new HashSet<int>();
            int minCsWithMissingData = int.MaxValue;
            HashSet<int> csWithMissingData = new HashSet<int>(fileRevisionsWithMissingData.Count);
            foreach (RevisionRow rev in fileRevisionsWithMissingData)
            {
                Console.WriteLine("There is no data for revision id: {0} (cs:{1})", rev.Id, rev.ChangesetId);

                revIdsWithMissingData.Add(rev.Id);
                if (rev.ChangesetId < 0)
                {
                    csWithMissingData.Add(rev.ChangesetId);
                    continue;
                }

                minCsWithMissingData = Math.Min(rev.ChangesetId, minCsWithMissingData);
            }

            Console.WriteLine("Total: {0} revs without data (of {1} file revs)",
                revIdsWithMissingData.Count, nonEmptyFileRevisions.Count);

            // Avoid work
            if (revIdsWithMissingData.Count == 0)
                return;

            // Build Branch Impact
            List<BranchRow> branches = Branch.ReadAllBranches(repBasePath);

            // Duplicate changeset ids keep only their first row.
            Dictionary<int, ChangesetRow> indexedChangesets =
                Changeset.ReadAllChangesets(repBasePath, false).
                GroupBy(cs => cs.ChangesetId).
                ToDictionary(g => g.Key, g => g.First());

            // Build Deps to know what directory revisions are the parents of the files
            // Useful to get all files in all changesets without repeating recursion depth
            // We have the relationships (some duplicated, branch head moves):
            // - Head-Revision
            // - Dir-Parent
            // And asociate ids to offsets in the Tree file
            var childrenOffsetByDirRevId =
                Tree.GetValidChildrenOffsets(repBasePath).
                GroupBy(i => i.Id).
                ToDictionary(g => g.Key, g => g.First().Offset);

            // Get Impact on all branches/heads
            List<BranchImpact> branchesWithMissingData = new List<BranchImpact>();
            foreach (var branch in branches)
            {
                // A head whose changeset id is below every missing revision's changeset id is
                // skipped without walking its tree.
                if (branch.ChangesetId < minCsWithMissingData)
                    continue;

                if (!indexedChangesets.TryGetValue(branch.ChangesetId, out ChangesetRow changeset))
                {
                    Console.WriteLine($"Missing  head {branch.ChangesetId} from branch {branch.Id}");
                    continue;
                }

                // The changeset TimeStamp is interpreted as DateTime ticks.
                BranchImpact branchImpact = GetBranchImpact(
                    branch.Id,
                    changeset.RootRevId,
                    new DateTime(changeset.TimeStamp),
                    revIdsWithMissingData,
                    repBasePath,
                    childrenOffsetByDirRevId);

                // Branches whose head tree contains no revision without data are left out of the
                // listing.
                if (branchImpact.AffectedFiles == 0)
                    continue;

                branchesWithMissingData.Add(branchImpact);
            }

            Console.WriteLine($"Branches with head tree affected ({branchesWithMissingData.Count}/{branches.Count}):");

            // Build helpers
            // Branch names (requires fetching parent's names)
            Dictionary<int, BranchRow> indexedBranches =
                branches.
                GroupBy(b => b.Id).
                ToDictionary(g => g.Key, g => g.First());

            // Shared across the recursive name lookups so each branch's full name is built and
            // read from the file only once.
            Dictionary<int, string> brNameCache = new Dictionary<int, string>();

            LockedStorageFile branchNamesFile = LockedStorageFile.Build(
                Path.Combine(repBasePath, "branches", "names.dat"),
                1,
                Codice.CM.Server.SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

            // One reader serves every name lookup; the finally block returns it to the file even
            // when a lookup throws.
            PlasticBinaryReader namesReader = branchNamesFile.AcquireBinaryReader(out long _);
            try
            {
                // Affected branches are printed from the oldest head date to the newest.
                foreach (var br in branchesWithMissingData.OrderBy(br => br.HeadDate))
                {
                    // This lookup cannot fail, because every BrId comes from a row of the same
                    // branches list.
                    BranchRow branchDesc = indexedBranches[br.BrId];

                    string brName = GetBranchName(branchDesc, indexedBranches, brNameCache, namesReader);
                    Console.WriteLine($"Branch '{brName}' (Id:{branchDesc.Id}) - Head:{branchDesc.ChangesetId} ({br.HeadDate}) - " +
                        $"Files without data: {br.AffectedFiles}/{br.TotalFiles}");
                }
            } finally
            {
                branchNamesFile.ReleaseReader(namesReader);
            }
        }

        /// <summary>
        /// Builds the full name by prefixing the parent's full name, recursively, to "/" plus the
        /// branch's own name. For example, "main" with ParentId -1 gives "/main", and its child
        /// "task1" gives "/main/task1". A parent id that is not in the index leaves only the
        /// branch's own segment. Each result is cached by branch id.
        /// </summary>
        private static string GetBranchName(
            BranchRow br,
            Dictionary<int, BranchRow> indexedBranches,
            Dictionary<int, string> brNameCache,
            PlasticBinaryReader namesReader)
        {
            if (brNameCache.TryGetValue(br.Id, out string brFullName))
                return brFullName;

            brFullName = '/' + ReadName(br.NameOffset, namesReader);

            if (br.ParentId != -1 &&
                indexedBranches.TryGetValue(br.ParentId, out BranchRow parentBr))
            {
                brFullName = GetBranchName(parentBr, indexedBranches, brNameCache, namesReader) + brFullName;
            }

            brNameCache[br.Id] = brFullName;

            return brFullName;
        }

        /// <summary>
        /// Seeks to an absolute offset and reads one string. The reader's position is shared, so
        /// lookups must run one at a time.
        /// </summary>
        private static string ReadName(long offset, PlasticBinaryReader reader)
        {
            reader.Seek(offset, SeekOrigin.Begin);
            return reader.ReadString();
        }

        /// <summary>
        /// Breadth-first walk of a head tree through a memory-mapped view of the tree file, which
        /// is opened and closed once per branch. Each directory's block is a 4-byte count followed
        /// by that many 11-byte child records. Directories are queued, xlinks are skipped, and
        /// every other child counts as a file, whether or not it appears elsewhere in the tree.
        /// </summary>
        private static unsafe BranchImpact GetBranchImpact(
            int brId,
            int rootRevId,
            DateTime headDate,
            HashSet<int> missingDataRevIds,
            string repBasePath,
            Dictionary<int, long> childrenOffsetByDirRevId)
        {
            Queue<int> toProcess = new Queue<int>();

            toProcess.Enqueue(rootRevId);

            int totalFiles = 0;
            int affectedFiles = 0;

            IMemoryMappedStorageFile mappedStorage = Tree.OpenTreeDataFile(repBasePath);
            try
            {
                long mappedStorageSize;
                byte* mappedStoragePtr = mappedStorage.AcquireReadPointer(out mappedStorageSize);
                try
                {
                    while (toProcess.Count > 0)
                    {
                        int revId = toProcess.Dequeue();
                        long childrenOffset = 0;

                        // A directory revision with no entry in the offsets map contributes
                        // nothing and is skipped.
                        if (!childrenOffsetByDirRevId.TryGetValue(revId, out childrenOffset))
                            continue;

                        if (childrenOffset >= mappedStorageSize)
                            continue;

                        // For example, a count of 3 places the records at block offsets 4, 15 and
                        // 26.
                        int childrenRowsCount = *(int*)(mappedStoragePtr + childrenOffset);
                        int currentOffset = 4;

                        for (int i = 0; i < childrenRowsCount; i++)
                        {
                            ChildItemRow child = *(ChildItemRow*)(mappedStoragePtr + childrenOffset + currentOffset);

                            // The stride is fixed at 11 bytes, so the ChildItemRow layout must
                            // match it exactly.
                            currentOffset += 11;

                            // Skip out of branch revisions
                            // * XLink childs don't point to a revision in this tree
                            // * Directories point to a downstream packed revision
                            if (child.ChildType == ChildType.Xlink)
                                continue;

                            if (child.ChildType == ChildType.Directory)
                            {
                                toProcess.Enqueue(child.RevisionId);
                                continue;
                            }

                            totalFiles++;

                            // Files should have a blob
                            if (missingDataRevIds.Contains(child.RevisionId))
                            {
                                affectedFiles++;
                            }
                        }
                    }
                }
                finally
                {
                    // The read pointer is released before the file is closed; the nested finally
                    // blocks keep that order even when the walk throws.
                    mappedStorage.ReleaseReadPointer();
                }
            }
            finally
            {
                mappedStorage.Close();
            }

            return new BranchImpact(brId, headDate, totalFiles, affectedFiles);
        }

        /// <summary>
        /// Fetches object metadata sizes from the bucket concurrently, limited by the shared
        /// semaphore.
        /// </summary>
        private class GetDataSizeOnGoogle
        {
            private readonly string mBucketName;
            private readonly SemaphoreSlim mThrottle;
            private readonly StorageClient mClient;

            public GetDataSizeOnGoogle(string bucketName, SemaphoreSlim throttle, StorageClient client)
            {
                mBucketName = bucketName;
                mClient = client;
                mThrottle = throttle;
            }

            internal List<long> GetForSegments(uint orgId, RepId repId,
                IList<DataObjIdPlusSegment> segments, CancellationToken cancellationToken)
            {
                Task<long>[] tasks = GetBlobsSize(orgId, repId, segments, mBucketName, mThrottle, mClient, cancellationToken);
                // Every task has already completed inside GetBlobsSize, so reading Result here
                // does not block.
                return tasks.Select(t => t.Result).ToList();
            }

            private static Task<long>[] GetBlobsSize(
                        uint orgId,
                        RepId repId,
                        IList<DataObjIdPlusSegment> segments,
                        string bucketName,
                        SemaphoreSlim throttle,
                        StorageClient client,
                        CancellationToken cancellationToken)
            {
                // The repository's blob folder prefix is computed once per batch and prepended to
                // each blob name.
                string blobsPrefix = GoogleBlobKey.GetRepBlobsFolderPrefix(null, orgId, repId);

                Task<long>[] tasks = new Task<long>[segments.Count];
                for (int i = 0; i < segments.Count; i++)
                {
                    DataObjIdPlusSegment segment = segments[i];
                    tasks[i] = GetBlobSizeAsync(segment.ObjId, segment.Segment, blobsPrefix, bucketName, throttle, client, cancellationToken);
                }

                Task[] allExistingTasks = tasks;
                // Blocks until every request finishes. A faulted request makes WaitAll throw an
                // AggregateException, so no partial list is returned.
                Task.WaitAll(allExistingTasks);

                return tasks;
            }

            private static async Task<long> GetBlobSizeAsync(
                                                long revId, ulong segment,
                                                string blobsPrefix, string bucketName,
                                                SemaphoreSlim throttle, StorageClient client,
                                                CancellationToken cancellationToken)
            {
                // A slot is acquired before the try block, so a cancelled wait never reaches the
                // Release in the finally block.
                await throttle.WaitAsync(cancellationToken);
                try
                {
                    string blobName = blobsPrefix + GoogleBlobKey.GetBlobName(revId, segment);

                    Object obj = await client.GetObjectAsync(bucketName, blobName, null, cancellationToken);

                    // A null result or a 404 response both yield 0, so a missing blob reads as
                    // size 0.
                    if (obj == null)
                        return 0;

                    return (long)obj.Size.Value;
                }
                catch (Google.GoogleApiException ex) when (ex.Error.Code == (int)System.Net.HttpStatusCode.NotFound)
                {
                    // Only NotFound is turned into 0; any other API error faults the task and
                    // propagates out of WaitAll.
                    return 0;
                }
                finally
                {
                    throttle.Release();
                }
            }
        }
    }
}
