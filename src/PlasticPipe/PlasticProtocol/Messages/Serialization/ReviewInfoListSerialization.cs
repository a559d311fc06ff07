/*
 * Writes and reads a list of ReviewInfo behind a leading Int32 count, with SEIDs shared through an
 * index cache whose place in the stream depends on the options. With SerializeReviewers, the
 * reviewer and owner SEIDs are gathered first and the cache comes before the reviews. Otherwise,
 * with UseSeidsCache, the cache used while writing the reviews comes after them, and the reader
 * then resolves Owner and Assignee. Both sides must get the same options, since the layout carries
 * no flag of its own.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
  public static class ReviewInfoListSerialization
  {
    public static void Serialize(
      IList<ReviewInfo> reviewInfos,
      PlasticBinaryWriter writer,
      ReviewInfoSerialization.Options options)
    {
      // A null list is written as count 0. In the UseSeidsCache-only mode it still gets an empty
      // trailing cache, because the reader always reads one in that mode. It comes back as an
      // empty list.
      if (reviewInfos == null)
      {
        writer.WriteInt32(0);

        if (!HasFlag(options, ReviewInfoSerialization.Options.SerializeReviewers)
            && HasFlag(options, ReviewInfoSerialization.Options.UseSeidsCache))
        {
          SerializeSeids.SerializeSeidIndexCache(new Dictionary<SEID, short>(), writer);
        }
        return;
      }

      writer.WriteInt32(reviewInfos.Count);

      Dictionary<SEID, short> seidIndexCache = new Dictionary<SEID, short>();

      // If the caller didn't set explicitly the UseSeidsCache, then force it
      // when SerializeReviewers is on
      if (HasFlag(options, ReviewInfoSerialization.Options.SerializeReviewers))
      {
        // With SerializeReviewers and no reviews, nothing follows the count, which matches the
        // reader's early return when the count is 0.
        if (reviewInfos.Count == 0)
          return;

        SerializeSeidIndexCache(reviewInfos, writer, seidIndexCache);
      }

      // Every review gets the same seidIndexCache. In the UseSeidsCache-only mode that cache is
      // empty when the loop starts and is written after the loop.
      for (int i = 0; i < reviewInfos.Count; i++)
      {
        ReviewInfoSerialization.Serialize(
          reviewInfos[i], writer, options, seidIndexCache);
      }

      if (!HasFlag(options, ReviewInfoSerialization.Options.SerializeReviewers)
          && HasFlag(options, ReviewInfoSerialization.Options.UseSeidsCache))
      {
        SerializeSeids.SerializeSeidIndexCache(seidIndexCache, writer);
      }
    }

    public static List<ReviewInfo> Deserialize(
      PlasticBinaryReader reader,
      ReviewInfoSerialization.Options options)
    {
      int reviewInfoCount = reader.ReadInt32();

      List<ReviewInfo> result = new List<ReviewInfo>();

      SEID[] seidIndexCache = null;

      // If the caller didn't set explicitly the UseSeidsCache, then force it
      // when SerializeReviewers is on
      if (HasFlag(options, ReviewInfoSerialization.Options.SerializeReviewers))
      {
        if (reviewInfoCount == 0)
          return result;

        seidIndexCache = SerializeSeids.DeserializeSeidArray(reader);
      }

      for (int i = 0; i < reviewInfoCount; i++)
      {
        result.Add(ReviewInfoSerialization.Deserialize(
          reader, options, seidIndexCache));
      }

      if (!HasFlag(options, ReviewInfoSerialization.Options.SerializeReviewers)
          && HasFlag(options, ReviewInfoSerialization.Options.UseSeidsCache))
      {
        ResolveSEIDFields(reader, result);
      }

      return result;
    }

    static void SerializeSeidIndexCache(
      IList<ReviewInfo> reviewInfos,
      PlasticBinaryWriter writer,
      Dictionary<SEID, short> seidIndexCache)
    {
      // Gathers the SEIDs of every reviewer and of each review's owner before any review is
      // written; Reviewers must not be null for any review.
      foreach (ReviewInfo reviewInfo in reviewInfos)
      {
        foreach (CodeReviewerInfo reviewer in reviewInfo.Reviewers)
        {
          SerializeSeids.IndexSeid(reviewer.Reviewer, seidIndexCache);
        }

        SerializeSeids.IndexSeid(reviewInfo.Owner, seidIndexCache);
      }

      SerializeSeids.SerializeSeidIndexCache(seidIndexCache, writer);
    }

    static void ResolveSEIDFields(
      PlasticBinaryReader reader,
      IList<ReviewInfo> reviewInfos)
    {
      SEID[] seids = SerializeSeids.DeserializeSeidArray(reader);

      for (int i = 0; i < reviewInfos.Count; i++)
      {
        if (reviewInfos[i] != null)
        {
          reviewInfos[i].Owner = SerializeSeids.ResolveSeidField(
            reviewInfos[i].Owner, seids);

          // The resolved Assignee is stored through SetLegacyAssignee rather than by assigning the
          // property.
          reviewInfos[i].SetLegacyAssignee(
            SerializeSeids.ResolveSeidField(reviewInfos[i].Assignee, seids));
        }
      }
    }

    static bool HasFlag(
      ReviewInfoSerialization.Options options,
      ReviewInfoSerialization.Options flag)
    {
      // True only when every bit of flag is set in options.
      return (options & flag) == flag;
    }
  }
}
