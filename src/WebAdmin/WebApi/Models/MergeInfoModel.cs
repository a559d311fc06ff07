/*
 * Immutable record of one merge link between source and destination changesets and branches, with
 * an optional base changeset.
 */
using System;

namespace WebAdmin.WebApi.Models
{
    public record MergeInfoModel(
        long SourceChangesetId,
        long SourceBranchId,
        string SourceBranchName,
        long DstChangesetId,
        long DstBranchId,
        string DstBranchName,
        bool DstIsMain,
        DateTime MergeDate,
        string Author,
        string Comment,
        MergeLinkType Type,
        long? BaseChangesetId);
}
