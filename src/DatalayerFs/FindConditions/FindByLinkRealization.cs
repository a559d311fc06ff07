/*
 * Builds filters for link-realization rows. Each class here answers Matches for a single row by
 * comparing the row's SrcId, DstId or LinkId with a fixed id, a set of ids or a predicate supplied
 * by the caller. MergeFindConditionBuilder turns one query Predicate into one such condition. For
 * branch and changeset predicates it first runs ChangesetQuery against the repository files to get
 * a set of object ids. FindOnlyMergeLinks reads the links file to collect the ids of merge links,
 * and AddMergeLinksCondition joins that filter to another condition through
 * GenericConditionBuilder.AddGlobalCondition.
 */
using System.Collections.Generic;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
  /// <summary>
  /// Matches a row only when its source id equals the id given to the constructor.
  /// </summary>
  internal class FindByLinkRealizationSrcId : IFindCondition<LinkRealizationRow>
  {
    bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
    {
      return current.SrcId == mTargetSrcId;
    }

    internal FindByLinkRealizationSrcId(int srcId)
    {
      mTargetSrcId = srcId;
    }

    int mTargetSrcId;
  }

  /// <summary>
  /// A row must match both the destination id and the link id. A row with the right destination but
  /// a different link type is rejected.
  /// </summary>
  internal class FindByLinkRealizationDst : IFindCondition<LinkRealizationRow>
  {
    bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
    {
      return current.DstId == mTargetDstId
        && current.LinkId == mTargetLinkId;
    }

    internal FindByLinkRealizationDst(int dstId, int linkId)
    {
      mTargetDstId = dstId;
      mTargetLinkId = linkId;
    }

    int mTargetDstId;
    int mTargetLinkId;
  }

  /// <summary>
  /// Both ends of the row must be in the set, so a row linking an object inside the set to one
  /// outside it is rejected. The set is kept by reference, so later changes the caller makes to it
  /// change what matches.
  /// </summary>
  internal class FindByLinkRealizationTypeAndObjectsInBranch : IFindCondition<LinkRealizationRow>
  {
    bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
    {
      return current.LinkId == mTargetLinkId
        && mTargetObjIds.Contains(current.SrcId)
        && mTargetObjIds.Contains(current.DstId);
    }

    internal FindByLinkRealizationTypeAndObjectsInBranch(
      int linkId,
      HashSet<int> objIds)
    {
      mTargetLinkId = linkId;
      mTargetObjIds = objIds;
    }

    int mTargetLinkId;
    HashSet<int> mTargetObjIds;
  }

  /// <summary>
  /// Like the both-ends condition above, but only the destination must be in the set and the source
  /// is not checked.
  /// </summary>
  internal class FindByLinkRealizationTypeAndDestination : IFindCondition<LinkRealizationRow>
  {
    bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
    {
      return current.LinkId == mTargetLinkId
        && mTargetObjIds.Contains(current.DstId);
    }

    internal FindByLinkRealizationTypeAndDestination(
      int linkId,
      HashSet<int> objIds)
    {
      mTargetLinkId = linkId;
      mTargetObjIds = objIds;
    }

    int mTargetLinkId;
    HashSet<int> mTargetObjIds;
  }

  /// <summary>
  /// A row matches when either end is in the set.
  /// </summary>
  internal class FindByLinkRealizationObjects : IFindCondition<LinkRealizationRow>
  {
    bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
    {
      return mTargetObjIds.Contains(current.SrcId)
        || mTargetObjIds.Contains(current.DstId);
    }

    internal FindByLinkRealizationObjects(List<int> objIds)
    {
      // The list is copied into a new set, so duplicates collapse, lookups are hashed, and later
      // edits to the list have no effect.
      mTargetObjIds = new HashSet<int>(objIds);
    }

    HashSet<int> mTargetObjIds;
  }

  /// <summary>
  /// The supplied predicate makes the whole decision, based on the row's source id alone.
  /// </summary>
  internal class FindByLinkRealizationSrcCondition : IFindCondition<LinkRealizationRow>
  {
    bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
    {
      return mCondition(current.SrcId);
    }

    internal FindByLinkRealizationSrcCondition(System.Func<int, bool> condition)
    {
      mCondition = condition;
    }

    System.Func<int, bool> mCondition;
  }

  /// <summary>
  /// The supplied predicate makes the whole decision, based on the row's destination id alone.
  /// </summary>
  internal class FindByLinkRealizationDstCondition : IFindCondition<LinkRealizationRow>
  {
    bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
    {
      return mCondition(current.DstId);
    }

    internal FindByLinkRealizationDstCondition(System.Func<int, bool> condition)
    {
      mCondition = condition;
    }

    System.Func<int, bool> mCondition;
  }

  /// <summary>
  /// Builds a condition that keeps only rows whose link id belongs to a link whose name passes
  /// MergeLinkNames.Contains.
  /// </summary>
  internal static class FindOnlyMergeLinks
  {
    internal static IFindCondition<LinkRealizationRow> Build(
      uint orgId,
      Codice.CM.Common.RepId repId,
      StorageFiles storageFiles)
    {
      FindByLinkNameCondition linkNameFindCondition =
        FindByLinkNameCondition.Build(
          orgId,
          repId,
          Codice.CM.Common.MergeLinkNames.Contains,
          storageFiles);

      // Reads the repository links file once for each Build call, keeping only the rows accepted
      // by the name condition.
      List<LinkRow> links = LinkReader.Read(
        linkNameFindCondition, storageFiles.GetRepositoryLinksFile(orgId, repId));

      // If no merge link is found this set stays empty, and the returned condition then matches no
      // row.
      HashSet<int> linkIds = new HashSet<int>();

      foreach (LinkRow link in links)
        linkIds.Add(link.Id);

      return new FindByLinkRealizationLinkIds(linkIds);
    }
  }

  /// <summary>
  /// Tests LinkId for membership in the set, which is held by reference. An empty set matches
  /// nothing.
  /// </summary>
  internal class FindByLinkRealizationLinkIds : IFindCondition<LinkRealizationRow>
  {
    bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
    {
      return mLinkIds.Contains(current.LinkId);
    }

    internal FindByLinkRealizationLinkIds(HashSet<int> linkIds)
    {
      mLinkIds = linkIds;
    }

    HashSet<int> mLinkIds;
  }

  internal class FindByLinkRealizationLinkIdCondition : IFindCondition<LinkRealizationRow>
  {
    bool IFindCondition<LinkRealizationRow>.Matches(ref LinkRealizationRow current)
    {
      return mLinkIdCondition(current.LinkId);
    }

    internal FindByLinkRealizationLinkIdCondition(System.Func<int, bool> linkIdCondition)
    {
      mLinkIdCondition = linkIdCondition;
    }

    System.Func<int, bool> mLinkIdCondition;
  }

  internal static class MergeFindConditionBuilder
  {
    /// <summary>
    /// Picks the condition from the predicate's FieldType. Any other field type throws
    /// NotSupportedException, and the type is named in the message.
    /// </summary>
    internal static IFindCondition<LinkRealizationRow> BuildFromPredicate(
      uint orgId,
      Codice.CM.Common.RepId repId,
      Codice.CM.Common.Predicate predicate,
      StorageFiles storageFiles)
    {
      switch (predicate.FieldType)
      {
        case Codice.CM.Common.EnumQueryAttributeType.Date:
          return new FindByLinkRealizationDateCondition(
            FieldConditionBuilder.BuildDateCondition(predicate));
        case Codice.CM.Common.EnumQueryAttributeType.Id:
          return new FindByLinkRealizationIdCondition(
            FieldConditionBuilder.BuildIntCondition(predicate));
        case Codice.CM.Common.EnumQueryAttributeType.Guid:
          return new FindByLinkRealizationGuidCondition(
            FieldConditionBuilder.BuildGuidCondition(predicate));
        // Destination-side merge predicates turn into a set of changeset object ids straight away,
        // with no further expansion.
        case Codice.CM.Common.EnumQueryAttributeType.MergeDstBranch:
          return new FindByLinkRealizationDstIds(
             DatalayerFs.DataQueries.ChangesetQuery.
              FindChangesetObjIdsForBranch(
              orgId,
              repId,
              FieldConditionBuilder.BuildIntCondition(predicate),
              storageFiles));
        case Codice.CM.Common.EnumQueryAttributeType.MergeDstChangeset:
          return new FindByLinkRealizationDstIds(
            DatalayerFs.DataQueries.ChangesetQuery.
              FindChangesetObjIdsForChangeset(
              orgId,
              repId,
              FieldConditionBuilder.BuildIntCondition(predicate),
              storageFiles));
        // Source-side predicates differ from destination-side ones:
        // FindMergeObjIdsFromSourceObjIds widens the changeset object ids before the condition is
        // built.
        case Codice.CM.Common.EnumQueryAttributeType.MergeSrcBranch:
          HashSet<int> srcObjIdsForBranch =
            DatalayerFs.DataQueries.ChangesetQuery.
              FindChangesetObjIdsForBranch(
              orgId,
              repId,
              FieldConditionBuilder.BuildIntCondition(predicate),
              storageFiles);
          return new FindByLinkRealizationSrcIds(
            FindMergeObjIdsFromSourceObjIds(
              orgId, repId, srcObjIdsForBranch, storageFiles));
        case Codice.CM.Common.EnumQueryAttributeType.MergeSrcChangeset:
          HashSet<int> srcObjIdsForChangeset =
            DatalayerFs.DataQueries.ChangesetQuery.
              FindChangesetObjIdsForChangeset(
              orgId,
              repId,
              FieldConditionBuilder.BuildIntCondition(predicate),
              storageFiles);
          return new FindByLinkRealizationSrcIds(
            FindMergeObjIdsFromSourceObjIds(
              orgId, repId, srcObjIdsForChangeset, storageFiles));
        // The link-type predicate is applied directly to the row's LinkId, with no file lookup.
        case Codice.CM.Common.EnumQueryAttributeType.LinkType:
          return new FindByLinkRealizationLinkIdCondition(
            FieldConditionBuilder.BuildIntCondition(predicate));
        case Codice.CM.Common.EnumQueryAttributeType.Owner:
          return FindByLinkRealizationOwner.Build(
            orgId,
            repId,
            FieldConditionBuilder.BuildStringCondition(predicate),
            storageFiles);
        default:
          throw new System.NotSupportedException(
            string.Format("The condition {0} is not supported yet.",
            predicate.FieldType));
      }
    }

    /// <summary>
    /// Returns the source ids together with the Id field of every "interval" link row whose
    /// destination is one of those ids. For example, sources {10, 11} and a single interval row
    /// with Id 40 and DstId 10 give {10, 11, 40}.
    /// </summary>
    static HashSet<int> FindMergeObjIdsFromSourceObjIds(
      uint orgId,
      Codice.CM.Common.RepId repId,
      HashSet<int> srcObjIds,
      StorageFiles storageFiles)
    {
      // Copying the ids first keeps every original id in the result, even when no interval row
      // points at it.
      HashSet<int> allObjIds = new HashSet<int>();

      System.Collections.Generic.List<LinkRealizationRow> rowsFoundWithAncestors;

      foreach (int objId in srcObjIds)
      {
        allObjIds.Add(objId);
      }

      // Resolves the id of the link named "interval" so the next read can filter by link type.
      int linkId = DatalayerFs.DataQueries.LinkQuery.
        FindLinkByName(orgId, repId, "interval", storageFiles).Id;

      // Makes one pass over the repository link-realization file. srcObjIds is only read here and
      // is not changed.
      rowsFoundWithAncestors = LinkRealizationReader.Read(
        new FindByLinkRealizationTypeAndDestination(linkId, srcObjIds),
        storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

      foreach (LinkRealizationRow row in rowsFoundWithAncestors)
      {
        allObjIds.Add(row.Id);
      }

      return allObjIds;
    }

    /// <summary>
    /// Wraps findCondition so that rows must also belong to a merge link. Each call reads the links
    /// file again through FindOnlyMergeLinks.Build.
    /// </summary>
    internal static IFindCondition<LinkRealizationRow> AddMergeLinksCondition(
      uint orgId,
      Codice.CM.Common.RepId repId,
      IFindCondition<LinkRealizationRow> findCondition,
      StorageFiles storageFiles)
    {
      return GenericConditionBuilder<LinkRealizationRow>.AddGlobalCondition(
        findCondition, FindOnlyMergeLinks.Build(orgId, repId, storageFiles));
    }
  }
}
