/*
 * Answers queries about merge records between revisions, selecting rows from the repository's
 * revision merges file by changeset, branch, item or link realization, each filtered by a merge
 * change type cast to short. Branch queries first expand the branch into its changeset ids, and
 * item queries expand the item into its revision ids. Results come in two shapes.
 * RevisionMergeData lists keep only rows whose link realization survives
 * IncompleteLinkRealizationRowFilter. RevisionMerge arrays join each row with the
 * MergeLinkRealizationInfo that LinkQuery returns, and drop rows with no match.
 * GetMergeLinkChanges instead turns every row of one link realization into a MergeChange keyed by
 * item id.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

using Codice.CM.Common;
using Codice.CM.Data;

namespace DatalayerFs.DataQueries  {

internal static class RevisionMergeQuery
{
   /// <summary>
   /// Selects the merge rows whose changeset is csetId and converts them to data records, keeping
   /// only rows from complete link realizations.
   /// </summary>
   internal static List<RevisionMergeData> GetRevisionMergeDataForCset(
        uint orgId,
        RepId repId,
        int csetId,
        MergeChangeType changeType,
        StorageFiles storageFiles)
   {
      List<RevisionMergeRow> revisionMerges =
         RevisionMergeReader.Read(
            new FindByRevisionMergeChangesetId(csetId, (short)changeType),
            storageFiles.GetRepositoryRevisionMergesFile(orgId, repId));

      return BuildRevisionMergeDataList(orgId, repId, revisionMerges, storageFiles);
   }

   /// <summary>
   /// The item is resolved to all of its revision ids in the revisions data file, and merge rows
   /// are then matched on those ids.
   /// </summary>
   internal static List<RevisionMergeData> GetRevisionMergeDataForItem(
       uint orgId,
       RepId repId,
       int itemId,
       MergeChangeType changeType,
       StorageFiles storageFiles)
   {
      List<int> revisionIds =
          GetRevisionIdsForItem(itemId, storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

      List<RevisionMergeRow> revisionMerges =
         RevisionMergeReader.Read(
            new FindByRevisionMergeRevisionId(revisionIds, (short)changeType),
            storageFiles.GetRepositoryRevisionMergesFile(orgId, repId));

      return BuildRevisionMergeDataList(orgId, repId, revisionMerges, storageFiles);
   }

   /// <summary>
   /// GetCompleteBranchChangesets supplies the branch's changesets. Their ids, in that order, form
   /// one multi-id condition, so the merges file is read once rather than once per changeset.
   /// </summary>
   internal static List<RevisionMergeData> GetRevisionMergeDataForBranch(
        uint orgId,
        RepId repId,
        int branchId,
        MergeChangeType changeType,
        StorageFiles storageFiles)
   {
      List<ChangesetRow> changesets =
         ChangesetQuery.GetCompleteBranchChangesets(
            orgId,
            repId,
            branchId,
            storageFiles);

      List<int> changesetIds = new List<int>(changesets.Count);

      foreach (ChangesetRow changeset in changesets)
         changesetIds.Add(changeset.ChangesetId);

      List<RevisionMergeRow> revisionMerges =
         RevisionMergeReader.Read(
            new FindByRevisionMergeChangesetIds(changesetIds, (short)changeType),
            storageFiles.GetRepositoryRevisionMergesFile(orgId, repId));

      return BuildRevisionMergeDataList(orgId, repId, revisionMerges, storageFiles);
   }

   /// <summary>
   /// Selects the rows of one link realization; the same completeness filter then applies.
   /// </summary>
   internal static List<RevisionMergeData> GetRevisionMergeDataForLinkRealization(
        uint orgId,
        RepId repId,
        int linkRealId,
        MergeChangeType changeType,
        StorageFiles storageFiles)
   {
      List<RevisionMergeRow> revisionMerges =
         RevisionMergeReader.Read(
            new FindByRevisionMergeLinkRealizationId(linkRealId, (short)changeType),
            storageFiles.GetRepositoryRevisionMergesFile(orgId, repId));

      return BuildRevisionMergeDataList(orgId, repId, revisionMerges, storageFiles);
   }

   /// <summary>
   /// The array variants need seidCache and blobIndexCache because building
   /// MergeLinkRealizationInfo goes through LinkQuery.GetMergeLinkRealizations.
   /// </summary>
   internal static RevisionMerge[] GetRevisionMergesForChangeset(
        uint orgId,
        RepId repId,
        int csetId,
        MergeChangeType changeType,
        StorageFiles storageFiles,
        SeidCache seidCache,
        BlobIndexCache blobIndexCache)
   {
      List<RevisionMergeRow> revisionMerges =
         RevisionMergeReader.Read(
            new FindByRevisionMergeChangesetId(csetId, (short)changeType),
            storageFiles.GetRepositoryRevisionMergesFile(orgId, repId));

      return BuildRevisionMergeArray(
         orgId, repId, revisionMerges, storageFiles, seidCache, blobIndexCache);
   }

   /// <summary>
   /// Same changeset expansion as GetRevisionMergeDataForBranch, producing RevisionMerge entries
   /// instead of data records.
   /// </summary>
   internal static RevisionMerge[] GetRevisionMergesForBranch(
        uint orgId,
        RepId repId,
        int branchId,
        MergeChangeType changeType,
        StorageFiles storageFiles,
        SeidCache seidCache,
        BlobIndexCache blobIndexCache)
   {
      List<ChangesetRow> changesets =
         ChangesetQuery.GetCompleteBranchChangesets(
            orgId,
            repId,
            branchId,
            storageFiles);

      List<int> changesetIds = new List<int>(changesets.Count);

      foreach (ChangesetRow changeset in changesets)
         changesetIds.Add(changeset.ChangesetId);

      List<RevisionMergeRow> revisionMerges =
         RevisionMergeReader.Read(
            new FindByRevisionMergeChangesetIds(changesetIds, (short)changeType),
            storageFiles.GetRepositoryRevisionMergesFile(orgId, repId));

      return BuildRevisionMergeArray(
         orgId, repId, revisionMerges, storageFiles, seidCache, blobIndexCache);
   }

   /// <summary>
   /// Same item-to-revision expansion as GetRevisionMergeDataForItem.
   /// </summary>
   internal static RevisionMerge[] GetRevisionMergesForItem(
        uint orgId,
        RepId repId,
        int itemId,
        MergeChangeType changeType,
        StorageFiles storageFiles,
        SeidCache seidCache,
        BlobIndexCache blobIndexCache)
   {
      List<int> revisionIds =
          GetRevisionIdsForItem(itemId, storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

      List<RevisionMergeRow> revisionMerges =
         RevisionMergeReader.Read(
            new FindByRevisionMergeRevisionId(revisionIds, (short)changeType),
            storageFiles.GetRepositoryRevisionMergesFile(orgId, repId));

      return BuildRevisionMergeArray(orgId, repId, revisionMerges, storageFiles, seidCache, blobIndexCache);
   }

   /// <summary>
   /// Rows are read for one link realization and joined with its link info.
   /// </summary>
   internal static RevisionMerge[] GetRevisionMergesForLinkRealization(
        uint orgId,
        RepId repId,
        int linkRealizationId,
        MergeChangeType changeType,
        StorageFiles storageFiles,
        SeidCache seidCache,
        BlobIndexCache blobIndexCache)
   {
      List<RevisionMergeRow> revisionMerges =
         RevisionMergeReader.Read(
            new FindByRevisionMergeLinkRealizationId(
               linkRealizationId, (short)changeType),
            storageFiles.GetRepositoryRevisionMergesFile(orgId, repId));

      return BuildRevisionMergeArray(
         orgId, repId, revisionMerges, storageFiles, seidCache, blobIndexCache);
   }

   /// <summary>
   /// Reads every row of one link realization, passing the literal 63 as the change-type argument
   /// instead of a caller value.
   /// </summary>
   internal static MergeChange[] GetMergeLinkChanges(
        uint orgId,
        RepId repId,
        int mergeLinkId,
        StorageFiles storageFiles,
        RevisionIndexCache revisionIndexCache)
   {
      List<RevisionMergeRow> revisionMerges =
         RevisionMergeReader.Read(
            new FindByRevisionMergeLinkRealizationId(
               mergeLinkId,
               63),
            storageFiles.GetRepositoryRevisionMergesFile(orgId, repId));

      // Source and destination ids go into one set, so each revision is resolved to its item once,
      // in a single GetItemIdByRevId call.
      HashSet<int> revisionIds = new HashSet<int>();

      foreach (RevisionMergeRow revisionMerge in revisionMerges)
      {
         revisionIds.Add(revisionMerge.SourceRevisionId);
         revisionIds.Add(revisionMerge.DestinationRevisionId);
      }

      Dictionary<int, int> itemIdByRevisionId =
          RevisionQuery.GetItemIdByRevId(
              orgId,
              repId,
              revisionIds,
              storageFiles,
              revisionIndexCache);

      List<MergeChange> mergeChanges = new List<MergeChange>(revisionMerges.Count);

      for (int i = 0; i < revisionMerges.Count; ++i)
      {
         RevisionMergeRow revisionMerge = revisionMerges[i];

         int itemId;

         // A source id of zero or less makes the destination revision supply the item, and the
         // MergeChange carries no revision id. Otherwise the source revision supplies both.
         // Example: src 0, dst 15 yields the item of revision 15; src 12, dst 15 yields the item
         // of revision 12 with revision 12. A revision with no item entry is skipped, so the array
         // can be shorter than the rows read.
         if (revisionMerge.SourceRevisionId <= 0)
         {
            if (itemIdByRevisionId.TryGetValue(
                   revisionMerge.DestinationRevisionId, out itemId))
            {
               mergeChanges.Add(new MergeChange(
                          (long)itemId,
                          (MergeChangeType)revisionMerge.Type));
            }
         }
         else
         {
            if (itemIdByRevisionId.TryGetValue(
                    revisionMerge.SourceRevisionId, out itemId))
            {
               mergeChanges.Add(new MergeChange(
                          (long)itemId,
                          (long)revisionMerge.SourceRevisionId,
                          (MergeChangeType)revisionMerge.Type));
            }
         }
      }

      return mergeChanges.ToArray();
   }

   /// <summary>
   /// Collects the ids of the rows that FindByRevisionItemId selects for the item, in reader order.
   /// </summary>
   static List<int> GetRevisionIdsForItem(int itemId,
        IMemoryMappedStorageFile revisionsFile)
   {
      List<RevisionRow> revisions =
         RevisionReader.Read(
            new FindByRevisionItemId(itemId, false),
            revisionsFile);

      List<int> revisionIds = new List<int>(revisions.Count);

      foreach (RevisionRow revision in revisions)
         revisionIds.Add(revision.Id);

      return revisionIds;
   }

   /// <summary>
   /// Copies five fields of each row whose link realization is complete; the output keeps the rows'
   /// input order.
   /// </summary>
   static List<RevisionMergeData> BuildRevisionMergeDataList(
        uint orgId,
        RepId repId,
        List<RevisionMergeRow> revisionMerges,
        StorageFiles storageFiles)
   {
      HashSet<int> completedLinkRealIds =
          GetCompletedLinkRealizationIds(orgId, repId, revisionMerges, storageFiles);

      List<RevisionMergeData> revisionMergesData = new List<RevisionMergeData>(revisionMerges.Count);

      foreach (RevisionMergeRow revisionMerge in revisionMerges)
      {
         if (!completedLinkRealIds.Contains(revisionMerge.LinkRealizationId))
            continue;

         RevisionMergeData revisionMergeData = new RevisionMergeData();

         revisionMergeData.SourceRevisionId = revisionMerge.SourceRevisionId;
         revisionMergeData.DestinationRevisionId = revisionMerge.DestinationRevisionId;
         revisionMergeData.Type = revisionMerge.Type;
         revisionMergeData.DestinationChangesetId = revisionMerge.DestinationChangesetId;
         revisionMergeData.LinkRealizationId = revisionMerge.LinkRealizationId;

         revisionMergesData.Add(revisionMergeData);
      }

      return revisionMergesData;
   }

   /// <summary>
   /// Gathers the distinct link realization ids of the rows and reads those link realization rows.
   /// The result is built from that list after FilterIncomplete has run on it, so it contains only
   /// the ids remaining in the list at that point.
   /// </summary>
   static HashSet<int> GetCompletedLinkRealizationIds(
       uint orgId,
       RepId repId,
       List<RevisionMergeRow> revisionMerges,
       StorageFiles storageFiles)
   {
      HashSet<int> linkRealizationIds = new HashSet<int>();

      foreach (RevisionMergeRow revisionMerge in revisionMerges)
         linkRealizationIds.Add(revisionMerge.LinkRealizationId);

      List<LinkRealizationRow> linkRealizations =
         LinkRealizationReader.Read(
             new FindByLinkRealizationIds(linkRealizationIds),
             storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

      IncompleteLinkRealizationRowFilter.FilterIncomplete(
          orgId, repId, linkRealizations, storageFiles);

      HashSet<int> result = new HashSet<int>();

      foreach (LinkRealizationRow linkRealization in linkRealizations)
         result.Add(linkRealization.Id);

      return result;
   }

   /// <summary>
   /// Builds a distinct id list in first-seen order with a linear Contains check, resolves the ids
   /// to link infos in one call, and emits one RevisionMerge per row whose link id was resolved;
   /// unresolved rows are skipped.
   /// </summary>
   static RevisionMerge[] BuildRevisionMergeArray(
       uint orgId,
       RepId repId,
       List<RevisionMergeRow> revisionMerges ,
       StorageFiles storageFiles,
       SeidCache seidCache,
       BlobIndexCache blobIndexCache)
    {
       List<int> mergeLinkRealIds = new List<int>();

       foreach (RevisionMergeRow revisionMerge in revisionMerges)
       {
          if (mergeLinkRealIds.Contains(revisionMerge.LinkRealizationId))
             continue;

          mergeLinkRealIds.Add(revisionMerge.LinkRealizationId);
       }

       Dictionary<int, MergeLinkRealizationInfo> linkRealizationInfoById =
          GetIndexedMergeLinkRealizations(
                orgId,
                repId,
                mergeLinkRealIds,
                storageFiles,
                seidCache,
                blobIndexCache);

       List<RevisionMerge> revisionMergesResult = new List<RevisionMerge>(revisionMerges.Count);

       foreach (RevisionMergeRow revisionMerge in revisionMerges)
       {
          MergeLinkRealizationInfo linkRealizationInfo;

          if (!linkRealizationInfoById.TryGetValue(
              revisionMerge.LinkRealizationId,
              out linkRealizationInfo))
          {
              continue;
          }

          RevisionMerge revisionMergeResult = new RevisionMerge();

          revisionMergeResult.SrcRevId = revisionMerge.SourceRevisionId;
          revisionMergeResult.DstRevId = revisionMerge.DestinationRevisionId;
          revisionMergeResult.Type = (MergeChangeType)revisionMerge.Type;
          revisionMergeResult.Link = linkRealizationInfo;

          revisionMergesResult.Add(revisionMergeResult);
       }

       return revisionMergesResult.ToArray();
   }

    /// <summary>
    /// Indexes LinkQuery's result by id, cast from its Id to int. Dictionary.Add throws if two
    /// infos share an id.
    /// </summary>
    static Dictionary<int, MergeLinkRealizationInfo> GetIndexedMergeLinkRealizations(
        uint orgId,
        RepId repId,
        List<int> linkRealIds,
        StorageFiles storageFiles,
        SeidCache seidCache,
        BlobIndexCache blobIndexCache)
    {
        List<MergeLinkRealizationInfo> linkRealizations =
            LinkQuery.GetMergeLinkRealizations(
                orgId,
                repId,
                linkRealIds,
                storageFiles,
                seidCache,
                blobIndexCache);

        Dictionary<int, MergeLinkRealizationInfo> result =
            new Dictionary<int, MergeLinkRealizationInfo>(linkRealizations.Count);

        foreach (MergeLinkRealizationInfo linkRealization in linkRealizations)
            result.Add((int)linkRealization.Id, linkRealization);

        return result;
    }
}
}
