/*
 * Matches rows from the purge tables. Purge rows are matched by repository, and optionally by
 * completed status. Purge-file-type and purge-revision rows are matched by a purge GUID held as 16
 * raw bytes in a fixed buffer. The GUID check is done in two ways: decode the row's bytes into a
 * Guid and look it up in a set, or compare the row's bytes directly with the target's ToByteArray
 * output.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;

namespace DatalayerFs.FindConditions
{
  internal class FindPurgeFileTypeByPurgeIds : Serializers.IFindCondition<Serializers.PurgeFileTypeRow>
  {
    private readonly HashSet<Guid> mPurgeIdsToLookFor;

    internal FindPurgeFileTypeByPurgeIds(
      HashSet<Guid> purgeIds)
    {
      mPurgeIdsToLookFor = purgeIds;
    }

    /// <summary>
    /// Pins the fixed buffer so ReadGuid.FromRowField can read it through a pointer. The Guid is
    /// copied out before the pin is released.
    /// </summary>
    unsafe bool Serializers.IFindCondition<Serializers.PurgeFileTypeRow>.Matches(ref Serializers.PurgeFileTypeRow row)
    {
      Guid rowPurgeId;
      fixed (byte* fixedPurgeId = row.PurgeId)
      {
        rowPurgeId = Serializers.ReadGuid.FromRowField(fixedPurgeId);
      }
      return mPurgeIdsToLookFor.Contains(rowPurgeId);
    }
  }

  internal class FindPurgeFileTypeByPurgeId : Serializers.IFindCondition<Serializers.PurgeFileTypeRow>
  {
    private readonly byte[] mPurgeIdByteArrayToLookFor;

    internal FindPurgeFileTypeByPurgeId(
      Guid purgeId)
    {
      // Encoded once here, so each Matches call only compares bytes. A match requires the row to
      // store the GUID in the same byte order as ToByteArray.
      mPurgeIdByteArrayToLookFor = purgeId.ToByteArray();
    }

    unsafe bool Serializers.IFindCondition<Serializers.PurgeFileTypeRow>.Matches(ref Serializers.PurgeFileTypeRow row)
    {
      fixed (byte* rowPurgeId = row.PurgeId)
      {
        // Compares exactly 16 bytes, the size of a GUID. Any single differing byte makes the
        // result false.
        return new ReadOnlySpan<byte>(mPurgeIdByteArrayToLookFor)
          .SequenceEqual(new ReadOnlySpan<byte>(rowPurgeId, 16));
      }
    }
  }

  internal class FindPurgeCompletedByRepId : Serializers.IFindCondition<Serializers.PurgeRow>
  {
    private readonly RepId mRepId;

    internal FindPurgeCompletedByRepId(
      RepId repId)
    {
      mRepId = repId;
    }

    bool Serializers.IFindCondition<Serializers.PurgeRow>.Matches(ref Serializers.PurgeRow row)
    {
      // Both parts of the repository id must agree, the Id and the DeprecatedModuleId, as well as
      // the status.
      return row.Status == 5 && // 5 = completed
        row.RepId == mRepId.Id &&
        row.RepModuleId == mRepId.DeprecatedModuleId;
    }
  }

  internal class FindPurgeByRepId : Serializers.IFindCondition<Serializers.PurgeRow>
  {
    private readonly RepId mRepId;

    internal FindPurgeByRepId(
      RepId repId)
    {
      mRepId = repId;
    }

    bool Serializers.IFindCondition<Serializers.PurgeRow>.Matches(ref Serializers.PurgeRow row)
    {
      // The same repository test as the completed-purge condition, but rows of any status match.
      return row.RepId == mRepId.Id &&
        row.RepModuleId == mRepId.DeprecatedModuleId;
    }
  }

  internal class FindPurgeRevisionByPurgeId : Serializers.IFindCondition<Serializers.PurgeRevisionRow>
  {
    private readonly byte[] mPurgeIdByteArrayToLookFor;

    internal FindPurgeRevisionByPurgeId(
      Guid purgeId)
    {
      // Converted to bytes once, so matching a row needs no Guid to be built.
      mPurgeIdByteArrayToLookFor = purgeId.ToByteArray();
    }

    unsafe bool Serializers.IFindCondition<Serializers.PurgeRevisionRow>.Matches(ref Serializers.PurgeRevisionRow row)
    {
      fixed (byte* rowPurgeId = row.PurgeId)
      {
        return new ReadOnlySpan<byte>(mPurgeIdByteArrayToLookFor)
          .SequenceEqual(new ReadOnlySpan<byte>(rowPurgeId, 16));
      }
    }
  }
}
