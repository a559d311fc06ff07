/*
 * Builds filters for move-realization rows. The DstRevId of MoveRealizationRow.Empty works as a
 * marker: rows that carry it count as removals, and all other rows count as moves.
 * MovedFindConditionBuilder maps one query Predicate to one condition. For source branch and
 * source changeset predicates it first runs RevisionQuery to get a set of revision ids, then
 * matches on SrcRevId. AddMoveRealizationCondition joins any condition to the move-only filter, so
 * removal rows are left out.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
  /// <summary>
  /// A row is a move when its destination revision differs from the marker value. This class and
  /// the next one are complements, so each row matches exactly one of them.
  /// </summary>
  internal class FindByMoveRealizationForMove : IFindCondition<MoveRealizationRow>
  {
    bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
    {
      return current.DstRevId != MoveRealizationRow.Empty.DstRevId;
    }
  }

  internal class FindByMoveRealizationForRemove : IFindCondition<MoveRealizationRow>
  {
    bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
    {
      return current.DstRevId == MoveRealizationRow.Empty.DstRevId;
    }
  }

  /// <summary>
  /// Both bounds are inclusive and compared in ticks against the row's Timestamp. If start is after
  /// end, nothing matches.
  /// </summary>
  internal class FindByMoveRealizationDateInterval : IFindCondition<MoveRealizationRow>
  {
    bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
    {
      return current.Timestamp >= mTargetStartTimestamp
        && current.Timestamp <= mTargetEndTimestamp;
    }

    internal FindByMoveRealizationDateInterval(DateTime start, DateTime end)
    {
      // Ticks ignores DateTime.Kind, so no time-zone conversion happens here.
      mTargetStartTimestamp = start.Ticks;
      mTargetEndTimestamp = end.Ticks;
    }

    long mTargetStartTimestamp;
    long mTargetEndTimestamp;
  }

  /// <summary>
  /// A row matches when either revision id is in the set. A removal row can match only through its
  /// source revision, unless the marker value is itself in the set.
  /// </summary>
  internal class FindByMoveRealizationSrcOrDstIds : IFindCondition<MoveRealizationRow>
  {
    bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
    {
      return mTargetIds.Contains(current.SrcRevId)
        || mTargetIds.Contains(current.DstRevId);
    }

    internal FindByMoveRealizationSrcOrDstIds(HashSet<int> objIds)
    {
      mTargetIds = objIds;
    }

    HashSet<int> mTargetIds;
  }

  /// <summary>
  /// The supplied predicate decides using only the source revision id.
  /// </summary>
  internal class FindByMoveRealizationSrcRev : IFindCondition<MoveRealizationRow>
  {
    bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
    {
      return mCondition(current.SrcRevId);
    }

    internal FindByMoveRealizationSrcRev(Func<int, bool> condition)
    {
      mCondition = condition;
    }

    Func<int, bool> mCondition;
  }

  /// <summary>
  /// The supplied predicate decides using only the destination revision id.
  /// </summary>
  internal class FindByMoveRealizationDstRev : IFindCondition<MoveRealizationRow>
  {
    bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
    {
      return mCondition(current.DstRevId);
    }

    internal FindByMoveRealizationDstRev(Func<int, bool> condition)
    {
      mCondition = condition;
    }

    Func<int, bool> mCondition;
  }

  /// <summary>
  /// The supplied predicate decides using only the item id. The builder uses this class for both
  /// item attribute types.
  /// </summary>
  internal class FindByMoveRealizationItemId : IFindCondition<MoveRealizationRow>
  {
    bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
    {
      return mCondition(current.ItemId);
    }

    internal FindByMoveRealizationItemId(Func<int, bool> condition)
    {
      mCondition = condition;
    }

    Func<int, bool> mCondition;
  }

  /// <summary>
  /// Tests the source revision id for membership in the set, which is held by reference and not
  /// copied.
  /// </summary>
  internal class FindByMoveRealizationSrcRevIds : IFindCondition<MoveRealizationRow>
  {
    bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
    {
      return mSrcRevIds.Contains(current.SrcRevId);
    }

    internal FindByMoveRealizationSrcRevIds(HashSet<int> srcRevIds)
    {
      mSrcRevIds = srcRevIds;
    }

    HashSet<int> mSrcRevIds;
  }

  internal class FindByMoveRealizationDstRevIds : IFindCondition<MoveRealizationRow>
  {
    bool IFindCondition<MoveRealizationRow>.Matches(ref MoveRealizationRow current)
    {
      return mDstRevIds.Contains(current.DstRevId);
    }

    internal FindByMoveRealizationDstRevIds(HashSet<int> dstRevIds)
    {
      mDstRevIds = dstRevIds;
    }

    HashSet<int> mDstRevIds;
  }

  /// <summary>
  /// Runs the revision query once, when the condition is built, so per-row matching is only a set
  /// lookup on the source revision.
  /// </summary>
  internal static class FindByMoveRealizationSrcBranch
  {
    internal static IFindCondition<MoveRealizationRow> Build(
      uint orgId,
      Codice.CM.Common.RepId repId,
      Func<int, bool> brIdCondition,
      StorageFiles storageFiles)
    {
      return new FindByMoveRealizationSrcRevIds(
        DatalayerFs.DataQueries.RevisionQuery.FindRevisionIdsForBranch(
          orgId, repId, brIdCondition, storageFiles));
    }
  }

  /// <summary>
  /// Works like the source-branch builder above, but the revision ids come from the changeset
  /// predicate.
  /// </summary>
  internal static class FindByMoveRealizationSrcChangeset
  {
    internal static IFindCondition<MoveRealizationRow> Build(
      uint orgId,
      Codice.CM.Common.RepId repId,
      Func<int, bool> csetIdCondition,
      StorageFiles storageFiles)
    {
      return new FindByMoveRealizationSrcRevIds(
        DatalayerFs.DataQueries.RevisionQuery.FindRevisionIdsForChangeset(
          orgId, repId, csetIdCondition, storageFiles));
    }
  }

  internal static class MovedFindConditionBuilder
  {
    /// <summary>
    /// Picks the move condition from the predicate's FieldType. Unsupported types throw
    /// NotSupportedException, and the type is named in the message.
    /// </summary>
    internal static IFindCondition<MoveRealizationRow> BuildFromPredicate(
      uint orgId,
      Codice.CM.Common.RepId repId,
      Codice.CM.Common.Predicate predicate,
      StorageFiles storageFiles)
    {
      switch (predicate.FieldType)
      {
        case Codice.CM.Common.EnumQueryAttributeType.Date:
          return new FindByMoveRealizationDateCondition(
            FieldConditionBuilder.BuildDateCondition(predicate));
        case Codice.CM.Common.EnumQueryAttributeType.MoveDstBranch:
          return FindByMoveRealizationDstBranch.Build(
            orgId,
            repId,
            FieldConditionBuilder.BuildIntCondition(predicate),
            storageFiles);
        case Codice.CM.Common.EnumQueryAttributeType.MoveDstChangeset:
          return FindByMoveRealizationDstChangeset.Build(
            orgId,
            repId,
            FieldConditionBuilder.BuildIntCondition(predicate),
            storageFiles);
        // Directory-revision predicates are applied directly to the row's revision ids, with no
        // file lookup.
        case Codice.CM.Common.EnumQueryAttributeType.MoveDstDirRev:
          return new FindByMoveRealizationDstRev(
            FieldConditionBuilder.BuildIntCondition(predicate));
        case Codice.CM.Common.EnumQueryAttributeType.MoveSrcBranch:
          return FindByMoveRealizationSrcBranch.Build(
            orgId,
            repId,
            FieldConditionBuilder.BuildIntCondition(predicate),
            storageFiles);
        case Codice.CM.Common.EnumQueryAttributeType.MoveSrcChangeset:
          return FindByMoveRealizationSrcChangeset.Build(
            orgId,
            repId,
            FieldConditionBuilder.BuildIntCondition(predicate),
            storageFiles);
        case Codice.CM.Common.EnumQueryAttributeType.MoveSrcDirRev:
          return new FindByMoveRealizationSrcRev(
            FieldConditionBuilder.BuildIntCondition(predicate));
        // Both item attribute types fall through to the same ItemId condition.
        case Codice.CM.Common.EnumQueryAttributeType.RevisionItem:
        case Codice.CM.Common.EnumQueryAttributeType.RevisionItemId:
          return new FindByMoveRealizationItemId(
            FieldConditionBuilder.BuildIntCondition(predicate));
        case Codice.CM.Common.EnumQueryAttributeType.Owner:
          return FindByMoveRealizationOwner.Build(
            orgId,
            repId,
            FieldConditionBuilder.BuildStringCondition(predicate),
            storageFiles);
        default:
          throw new NotSupportedException(
            string.Format("The condition {0} is not supported yet.",
            predicate.FieldType));
      }
    }

    /// <summary>
    /// Adds the move-only filter, so removal rows never pass, whatever findCondition accepts.
    /// </summary>
    internal static IFindCondition<MoveRealizationRow> AddMoveRealizationCondition(
      IFindCondition<MoveRealizationRow> findCondition)
    {
      return GenericConditionBuilder<MoveRealizationRow>.AddGlobalCondition(
        findCondition, new FindByMoveRealizationForMove());
    }
  }
}
