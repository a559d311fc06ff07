/*
 * Encodes timeline events of code reviews and merge requests as plain comment strings made of a
 * bracketed tag followed by a payload, and decodes them again. Build methods put a tag in front of
 * the payload. Is methods test for a tag with StartsWith. Get and TryGet methods cut the tag off
 * by its length and parse the rest. GetCommentValueAndType ties these together: it returns the
 * comment's type along with either the payload or the whole comment. Getters do not check the tag
 * themselves, so callers run the matching Is method first; two legacy reviewer formats are still
 * recognized and read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Codice.CM.Common;

/// <summary>
/// This type represents the GUI code-review-on-merge timeline specification for its comments
/// </summary>
public static class TimelineCommentSpec
{
    /// <summary>
    /// Tags that start each kind of comment. No tag here or among the legacy tags is a prefix of
    /// another, so a comment can match at most one Is method.
    /// </summary>
    private const string DESCRIPTION_PREFIX = "[description]";
    private const string RENAMED_TITLE_PREFIX = "[renamed-title]";
    private const string REQUESTED_REVIEW_FROM_PREFIX = "[requested-review-from]";
    private const string RE_REQUESTED_REVIEW_FROM_PREFIX = "[re-requested-review-from]";
    private const string REMOVE_REQUESTED_REVIEW_FROM_PREFIX = "[removed-requested-review-from]";
    private const string REVIEW_STATUS_UNDER_REVIEW_PREFIX = "[status-under-review]";
    private const string REVIEW_STATUS_REWORK_REQUIRED_PREFIX = "[status-rework-required]";
    private const string REVIEW_STATUS_REVIEWED_PREFIX = "[status-reviewed]";
    private const string MERGEREQUEST_STATUS_DRAFT_TO_OPEN_PREFIX = "[mergerequest-status-draft-to-open]";
    private const string MERGEREQUEST_STATUS_DRAFT_TO_CLOSED_PREFIX = "[mergerequest-status-draft-to-closed]";
    private const string MERGEREQUEST_STATUS_OPEN_TO_DRAFT_PREFIX = "[mergerequest-status-open-to-draft]";
    private const string MERGEREQUEST_STATUS_OPEN_TO_CLOSED_PREFIX = "[mergerequest-status-open-to-closed]";
    private const string MERGEREQUEST_STATUS_OPEN_TO_MERGED_PREFIX = "[mergerequest-status-open-to-merged]";
    private const string MERGEREQUEST_STATUS_CLOSED_TO_OPEN_PREFIX = "[mergerequest-status-closed-to-open]";
    private const string MERGEREQUEST_STATUS_MERGED_TO_OPEN_PREFIX = "[mergerequest-status-merged-to-open]";
    private const string CHANGED_MERGEREQUEST_DESTINATION_PREFIX = "[changed-mergerequest-destination]";
    private const string HIDDEN_MERGEREQUEST_BRANCH_PREFIX = "[hidden-mergerequest-branch]";
    private const string UNHIDDEN_MERGEREQUEST_BRANCH_PREFIX = "[unhidden-mergerequest-branch]";
    private const string MERGEREQUEST_MERGE_RULES_BYPASSED_PREFIX = "[mergerequest-merge-rules-bypassed]";

    /// <summary>
    /// Legacy reviewer tags have no closing bracket of their own. The reviewer value follows the
    /// dash and ends at the next ']', as in "[requested-review-from-abc]".
    /// </summary>
    private const string REQUESTED_REVIEW_FROM_LEGACY_PREFIX = "[requested-review-from-";
    private const string RE_REQUESTED_REVIEW_FROM_LEGACY_PREFIX = "[re-requested-review-from-";
    /// <summary>
    /// Both separators are ';'. The reviewer separator splits the payload of a requested-review
    /// comment; the branch separator splits the old and new destination branch ids.
    /// </summary>
    private const char SEID_LIST_SEPARATOR = ';';
    private const char BRANCH_IDS_SEPARATOR = ';';
    /// <summary>
    /// Only the first occurrence splits the title payload. Any later occurrence stays inside the
    /// new title.
    /// </summary>
    private const string RENAMED_TITLE_SEPARATOR = "#->#";
    /// <summary>
    /// Finds every legacy requested-review tag in a comment and lazily captures the text up to the
    /// next ']'. Matching that runs past one second throws a RegexMatchTimeoutException.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RequestedReviewFromRegex =
        new System.Text.RegularExpressions.Regex(
            @"\[requested-review-from-(.*?)\]",
            System.Text.RegularExpressions.RegexOptions.Compiled |
            System.Text.RegularExpressions.RegexOptions.NonBacktracking,
            System.TimeSpan.FromSeconds(1));

    /// <summary>
    /// Each Is method is a StartsWith test against one tag. The payload after the tag is not
    /// checked.
    /// </summary>
    static public bool IsDescription(string comment)
    {
        return comment.StartsWith(DESCRIPTION_PREFIX);
    }

    static public bool IsRenamedTitle(string comment)
    {
        return comment.StartsWith(RENAMED_TITLE_PREFIX);
    }

    /// <summary>
    /// Accepts both the current bracketed tag and the legacy dash form, so old and new comments are
    /// classified alike.
    /// </summary>
    static public bool IsRequestedReviewFrom(string comment)
    {
        return comment.StartsWith(REQUESTED_REVIEW_FROM_PREFIX) ||
               comment.StartsWith(REQUESTED_REVIEW_FROM_LEGACY_PREFIX);
    }

    /// <summary>
    /// As with requested reviews, both the current tag and the legacy dash form count.
    /// </summary>
    static public bool IsReRequestedReviewFrom(string comment)
    {
        return comment.StartsWith(RE_REQUESTED_REVIEW_FROM_PREFIX) ||
               comment.StartsWith(RE_REQUESTED_REVIEW_FROM_LEGACY_PREFIX);
    }

    static public bool IsRemovedRequestedReviewFrom(string comment)
    {
        return comment.StartsWith(REMOVE_REQUESTED_REVIEW_FROM_PREFIX);
    }

    static public bool IsReviewStatusUnderReview(string comment)
    {
        return comment.StartsWith(REVIEW_STATUS_UNDER_REVIEW_PREFIX);
    }

    static public bool IsReviewStatusReworkRequired(string comment)
    {
        return comment.StartsWith(REVIEW_STATUS_REWORK_REQUIRED_PREFIX);
    }

    static public bool IsReviewStatusReviewed(string comment)
    {
        return comment.StartsWith(REVIEW_STATUS_REVIEWED_PREFIX);
    }

    static public bool IsMergeRequestStatusDraftToOpen(string comment)
    {
        return comment.StartsWith(MERGEREQUEST_STATUS_DRAFT_TO_OPEN_PREFIX);
    }

    static public bool IsMergeRequestStatusDraftToClosed(string comment)
    {
        return comment.StartsWith(MERGEREQUEST_STATUS_DRAFT_TO_CLOSED_PREFIX);
    }

    static public bool IsMergeRequestStatusOpenToDraft(string comment)
    {
        return comment.StartsWith(MERGEREQUEST_STATUS_OPEN_TO_DRAFT_PREFIX);
    }

    static public bool IsMergeRequestStatusOpenToClosed(string comment)
    {
        return comment.StartsWith(MERGEREQUEST_STATUS_OPEN_TO_CLOSED_PREFIX);
    }

    static public bool IsMergeRequestStatusOpenToMerged(string comment)
    {
        return comment.StartsWith(MERGEREQUEST_STATUS_OPEN_TO_MERGED_PREFIX);
    }

    static public bool IsMergeRequestStatusClosedToOpen(string comment)
    {
        return comment.StartsWith(MERGEREQUEST_STATUS_CLOSED_TO_OPEN_PREFIX);
    }

    static public bool IsMergeRequestStatusMergedToOpen(string comment)
    {
        return comment.StartsWith(MERGEREQUEST_STATUS_MERGED_TO_OPEN_PREFIX);
    }

    static public bool IsChangedMergeRequestDestination(string comment)
    {
        return comment.StartsWith(CHANGED_MERGEREQUEST_DESTINATION_PREFIX);
    }

    static public bool IsHiddenMergeRequestBranch(string comment)
    {
        return comment.StartsWith(HIDDEN_MERGEREQUEST_BRANCH_PREFIX);
    }

    static public bool IsUnhiddenMergeRequestBranch(string comment)
    {
        return comment.StartsWith(UNHIDDEN_MERGEREQUEST_BRANCH_PREFIX);
    }

    static public bool IsMergeRequestMergeRulesBypassed(string comment)
    {
        return comment.StartsWith(MERGEREQUEST_MERGE_RULES_BYPASSED_PREFIX);
    }

    /// <summary>
    /// Returns everything after the tag. A comment shorter than the tag throws
    /// ArgumentOutOfRangeException, so check with IsDescription first.
    /// </summary>
    static public string GetDescriptionData(string comment)
    {
        return comment[(DESCRIPTION_PREFIX.Length)..];
    }

    /// <summary>
    /// Example: "[renamed-title]Old#-&gt;#New" gives oldTitle "Old" and newTitle "New". Both
    /// outputs are set to empty first, so on a false return, when no separator is found, they stay
    /// empty.
    /// </summary>
    static public bool TryGetRenamedTitleCommentData(string comment, out string oldTitle, out string newTitle)
    {
        oldTitle = string.Empty;
        newTitle = string.Empty;

        string data = comment[(RENAMED_TITLE_PREFIX.Length)..];
        int sepIdx = data.IndexOf(RENAMED_TITLE_SEPARATOR);
        if (sepIdx == -1)
        {
            return false;
        }

        oldTitle = data[0..sepIdx];
        newTitle = data[(sepIdx + RENAMED_TITLE_SEPARATOR.Length)..];

        return true;
    }

    /// <summary>
    /// In the current format, "[requested-review-from]a;b" yields ["a","b"]. An empty payload
    /// yields a list with one empty string, because Split on an empty string returns one element.
    /// Any comment without the current tag is read as legacy.
    /// </summary>
    static public List<string> GetRequestedReviewListFromSeidData(string comment)
    {
        if (comment.StartsWith(REQUESTED_REVIEW_FROM_PREFIX))
        {
            string seidsData = comment[(REQUESTED_REVIEW_FROM_PREFIX.Length)..];
            var seidsArray = seidsData.Split(SEID_LIST_SEPARATOR);
            return seidsArray.ToList();
        }
        else
        {
            return GetRequestedReviewListFromSeidDataLegacy(comment);
        }
    }

    /// <summary>
    /// One entry per legacy tag, in order. "[requested-review-from-a][requested-review-from-b]"
    /// yields ["a","b"], and a comment with no legacy tag yields an empty list.
    /// </summary>
    static List<string> GetRequestedReviewListFromSeidDataLegacy(string comment)
    {
        System.Text.RegularExpressions.MatchCollection matches = RequestedReviewFromRegex.Matches(comment);
        var result = new List<string>(matches.Count);
        foreach (System.Text.RegularExpressions.Match match in matches)
            result.Add(match.Groups[1].Value);
        return result;
    }

    /// <summary>
    /// Current format returns everything after the tag. Other comments are read as legacy and cut
    /// at the first ']'.
    /// </summary>
    static public string GetReRequestedReviewFromSeidData(string comment)
    {
        if (comment.StartsWith(RE_REQUESTED_REVIEW_FROM_PREFIX))
        {
            return comment[(RE_REQUESTED_REVIEW_FROM_PREFIX.Length)..];
        }
        else
        {
            return GetReRequestedReviewFromSeidDataLegacy(comment);
        }
    }

    /// <summary>
    /// The review-status getters below work the same way: each returns the text after its tag,
    /// which holds the free comment passed to BuildStatusComment.
    /// </summary>
    static public string GetRemovedRequestedReviewFromSeidData(string comment)
    {
        return comment[(REMOVE_REQUESTED_REVIEW_FROM_PREFIX.Length)..];
    }

    static public string GetReviewStatusUnderReviewData(string comment)
    {
        return comment[(REVIEW_STATUS_UNDER_REVIEW_PREFIX.Length)..];
    }

    static public string GetReviewStatusReworkRequiredData(string comment)
    {
        return comment[(REVIEW_STATUS_REWORK_REQUIRED_PREFIX.Length)..];
    }

    static public string GetReviewStatusReviewedData(string comment)
    {
        return comment[(REVIEW_STATUS_REVIEWED_PREFIX.Length)..];
    }

    /// <summary>
    /// Reads the merge changeset id that BuildMergeRequestStatusComment appends:
    /// "[mergerequest-status-open-to-merged]42" gives 42. An empty payload, written when no id was
    /// given, returns false with -1. Non-numeric text returns false with 0 from long.TryParse.
    /// </summary>
    static public bool TryGetMergeRequestMergeChangesetIdData(string comment, out long mergeChangesetId)
    {
        string strValue = comment[(MERGEREQUEST_STATUS_OPEN_TO_MERGED_PREFIX.Length)..];
        if (strValue.Length == 0)
        {
            mergeChangesetId = -1;
            return false;
        }

        return long.TryParse(strValue, out mergeChangesetId);
    }

    /// <summary>
    /// "[changed-mergerequest-destination]5;9" gives 5 and 9. Without a separator both stay -1. If
    /// the first number fails to parse, the second is never parsed: oldBranchId becomes 0 and
    /// newBranchId stays -1.
    /// </summary>
    static public bool TryGetChangedMergeRequestDestinationData(string comment, out long oldBranchId, out long newBranchId)
    {
        oldBranchId = -1;
        newBranchId = -1;

        string data = comment[(CHANGED_MERGEREQUEST_DESTINATION_PREFIX.Length)..];
        int sepIdx = data.IndexOf(BRANCH_IDS_SEPARATOR);
        if (sepIdx == -1)
        {
            return false;
        }

        return long.TryParse(data[0..sepIdx], out oldBranchId)
            && long.TryParse(data[(sepIdx + 1)..], out newBranchId);
    }

    /// <summary>
    /// The payload must be only the number that BuildHiddenMergeRequestBranchComment writes. Any
    /// other text makes TryParse return false.
    /// </summary>
    static public bool TryGetHiddenMergeRequestBranchIdData(string comment, out long branchId)
    {
        string data = comment[(HIDDEN_MERGEREQUEST_BRANCH_PREFIX.Length)..];
        return long.TryParse(data, out branchId);
    }

    static public bool TryGetUnhiddenMergeRequestBranchIdData(string comment, out long branchId)
    {
        string data = comment[(UNHIDDEN_MERGEREQUEST_BRANCH_PREFIX.Length)..];
        return long.TryParse(data, out branchId);
    }

    static public string BuildDescriptionComment(string editedDescription)
    {
        return DESCRIPTION_PREFIX + editedDescription;
    }

    /// <summary>
    /// Produces the form TryGetRenamedTitleCommentData splits, e.g. "[renamed-title]Old#-&gt;#New".
    /// </summary>
    static public string BuildRenamedTitleComment(string oldTitle, string newTitle)
    {
        return RENAMED_TITLE_PREFIX + $"{oldTitle}{RENAMED_TITLE_SEPARATOR}{newTitle}";
    }

    /// <summary>
    /// Joins reviewer values with ';'. An empty list gives just the tag, which reads back as a list
    /// holding one empty string.
    /// </summary>
    static public string BuildRequestedReviewListFromComment(List<string> seidDataArray)
    {
        return REQUESTED_REVIEW_FROM_PREFIX + string.Join(SEID_LIST_SEPARATOR, seidDataArray);
    }

    static public string BuildReRequestedReviewFromComment(string seidData)
    {
        return RE_REQUESTED_REVIEW_FROM_PREFIX + seidData;
    }

    static public string BuildRemovedRequestedReviewFromComment(string seidData)
    {
        return REMOVE_REQUESTED_REVIEW_FROM_PREFIX + seidData;
    }

    /// <summary>
    /// For a status outside the three handled, the prefix is empty. The bare comment that results
    /// classifies as None unless its own text begins with a tag.
    /// </summary>
    static public string BuildStatusComment(CodeReviewStatus status, string comment)
    {
        string prefix = GetReviewStatusPrefix(status);
        return prefix + comment;
    }

    /// <summary>
    /// A mergeChangesetId of -1, the default, adds nothing after the tag. Transitions that
    /// GetMergeRequestStatusPrefix does not list give an empty prefix, so the result is empty or
    /// only the id digits.
    /// </summary>
    static public string BuildMergeRequestStatusComment(MergeRequestStatus oldStatus, MergeRequestStatus newStatus,
        long mergeChangesetId = -1)
    {
        string prefix = GetMergeRequestStatusPrefix(oldStatus, newStatus);

        if (mergeChangesetId == -1)
        {
            return prefix;
        }

        return prefix + mergeChangesetId.ToString();
    }

    static public string BuildChangedMergeRequestDestinationComment(long oldBranchId, long newBranchId)
    {
        return CHANGED_MERGEREQUEST_DESTINATION_PREFIX + oldBranchId.ToString() + BRANCH_IDS_SEPARATOR + newBranchId.ToString();
    }

    static public string BuildHiddenMergeRequestBranchComment(long branchId)
    {
        return HIDDEN_MERGEREQUEST_BRANCH_PREFIX + branchId.ToString();
    }

    static public string BuildUnhiddenMergeRequestBranchComment(long branchId)
    {
        return UNHIDDEN_MERGEREQUEST_BRANCH_PREFIX + branchId.ToString();
    }

    /// <summary>
    /// The tag alone is the whole comment; this event carries no payload.
    /// </summary>
    static public string BuildMergeRequestMergeRulesBypassedComment()
    {
        return MERGEREQUEST_MERGE_RULES_BYPASSED_PREFIX;
    }

    /// <summary>
    /// Tries each tag in turn and returns on the first match. Descriptions and review statuses come
    /// back with the tag removed. Every other type comes back as the full comment, so callers pass
    /// it to the matching getter to read its fields.
    /// </summary>
    public static (string, TimelineCommentType) GetCommentValueAndType(string comment)
    {
        if (TimelineCommentSpec.IsDescription(comment))
        {
            return (TimelineCommentSpec.GetDescriptionData(comment), TimelineCommentType.Description);
        }

        if (TimelineCommentSpec.IsRenamedTitle(comment))
        {
            return (comment, TimelineCommentType.RenamedTitle);
        }

        if (TimelineCommentSpec.IsRequestedReviewFrom(comment))
        {
            return (comment, TimelineCommentType.RequestedReviewFrom);
        }

        if (TimelineCommentSpec.IsReRequestedReviewFrom(comment))
        {
            return (comment, TimelineCommentType.ReRequestedReviewFrom);
        }

        if (TimelineCommentSpec.IsRemovedRequestedReviewFrom(comment))
        {
            return (comment, TimelineCommentType.RemovedRequestedReviewFrom);
        }

        if (TimelineCommentSpec.IsReviewStatusReworkRequired(comment))
        {
            return (TimelineCommentSpec.GetReviewStatusReworkRequiredData(comment), TimelineCommentType.ReviewStatusReworkRequired);
        }

        if (TimelineCommentSpec.IsReviewStatusUnderReview(comment))
        {
            return (TimelineCommentSpec.GetReviewStatusUnderReviewData(comment), TimelineCommentType.ReviewStatusUnderReview);
        }

        if (TimelineCommentSpec.IsReviewStatusReviewed(comment))
        {
            return (TimelineCommentSpec.GetReviewStatusReviewedData(comment), TimelineCommentType.ReviewStatusReviewed);
        }

        if (TimelineCommentSpec.IsMergeRequestStatusDraftToOpen(comment))
        {
            return (comment, TimelineCommentType.MergeRequestStatusDraftToOpen);
        }

        if (TimelineCommentSpec.IsMergeRequestStatusDraftToClosed(comment))
        {
            return (comment, TimelineCommentType.MergeRequestStatusDraftToClosed);
        }

        if (TimelineCommentSpec.IsMergeRequestStatusOpenToDraft(comment))
        {
            return (comment, TimelineCommentType.MergeRequestStatusOpenToDraft);
        }

        if (TimelineCommentSpec.IsMergeRequestStatusOpenToClosed(comment))
        {
            return (comment, TimelineCommentType.MergeRequestStatusOpenToClosed);
        }

        if (TimelineCommentSpec.IsMergeRequestStatusOpenToMerged(comment))
        {
            return (comment, TimelineCommentType.MergeRequestStatusOpenToMerged);
        }

        if (TimelineCommentSpec.IsMergeRequestStatusClosedToOpen(comment))
        {
            return (comment, TimelineCommentType.MergeRequestStatusClosedToOpen);
        }

        if (TimelineCommentSpec.IsMergeRequestStatusMergedToOpen(comment))
        {
            return (comment, TimelineCommentType.MergeRequestStatusMergedToOpen);
        }

        if (TimelineCommentSpec.IsChangedMergeRequestDestination(comment))
        {
            return (comment, TimelineCommentType.ChangedMergeRequestDestination);
        }

        if (TimelineCommentSpec.IsHiddenMergeRequestBranch(comment))
        {
            return (comment, TimelineCommentType.HiddenMergeRequestBranch);
        }

        if (TimelineCommentSpec.IsUnhiddenMergeRequestBranch(comment))
        {
            return (comment, TimelineCommentType.UnhiddenMergeRequestBranch);
        }

        if (TimelineCommentSpec.IsMergeRequestMergeRulesBypassed(comment))
        {
            return (comment, TimelineCommentType.MergeRequestMergeRulesBypassed);
        }

        // A comment with no known tag is returned unchanged as a plain user comment.
        return (comment, TimelineCommentType.None);
    }

    /// <summary>
    /// Members take implicit values from 0 upward in this order, so inserting or reordering members
    /// changes their numbers.
    /// </summary>
    public enum TimelineCommentType
    {
        None,
        Description,
        RenamedTitle,
        RequestedReviewFrom,
        ReRequestedReviewFrom,
        RemovedRequestedReviewFrom,
        ReviewStatusReworkRequired,
        ReviewStatusUnderReview,
        ReviewStatusReviewed,
        MergeRequestStatusDraftToOpen,
        MergeRequestStatusDraftToClosed,
        MergeRequestStatusOpenToDraft,
        MergeRequestStatusOpenToClosed,
        MergeRequestStatusOpenToMerged,
        MergeRequestStatusClosedToOpen,
        MergeRequestStatusMergedToOpen,
        ChangedMergeRequestDestination,
        HiddenMergeRequestBranch,
        UnhiddenMergeRequestBranch,
        MergeRequestMergeRulesBypassed
    }

    /// <summary>
    /// Returns the text between the legacy tag and the first ']': "[re-requested-review-from-abc]"
    /// gives "abc". A comment with no ']' makes IndexOf return -1, which gives a negative length
    /// and throws ArgumentOutOfRangeException.
    /// </summary>
    static string GetReRequestedReviewFromSeidDataLegacy(string comment)
    {
        return comment.Substring(
            RE_REQUESTED_REVIEW_FROM_LEGACY_PREFIX.Length,
            comment.IndexOf("]", StringComparison.Ordinal) - RE_REQUESTED_REVIEW_FROM_LEGACY_PREFIX.Length);
    }

    /// <summary>
    /// Maps the three handled review states to their tags. Any other value gives an empty prefix.
    /// </summary>
    static string GetReviewStatusPrefix(CodeReviewStatus status)
    {
        switch (status)
        {
            case CodeReviewStatus.UnderReview:
                return REVIEW_STATUS_UNDER_REVIEW_PREFIX;
            case CodeReviewStatus.ReworkRequired:
                return REVIEW_STATUS_REWORK_REQUIRED_PREFIX;
            case CodeReviewStatus.Reviewed:
                return REVIEW_STATUS_REVIEWED_PREFIX;
        }

        return string.Empty;
    }

    /// <summary>
    /// Only seven transitions have tags. Any other pair, such as Draft to Merged or an unchanged
    /// status, gives an empty prefix.
    /// </summary>
    static string GetMergeRequestStatusPrefix(MergeRequestStatus oldStatus, MergeRequestStatus newStatus)
    {
        if (oldStatus == MergeRequestStatus.Draft && newStatus == MergeRequestStatus.Open)
        {
            return MERGEREQUEST_STATUS_DRAFT_TO_OPEN_PREFIX;
        }

        if (oldStatus == MergeRequestStatus.Draft && newStatus == MergeRequestStatus.Closed)
        {
            return MERGEREQUEST_STATUS_DRAFT_TO_CLOSED_PREFIX;
        }

        if (oldStatus == MergeRequestStatus.Open && newStatus == MergeRequestStatus.Draft)
        {
            return MERGEREQUEST_STATUS_OPEN_TO_DRAFT_PREFIX;
        }

        if (oldStatus == MergeRequestStatus.Open && newStatus == MergeRequestStatus.Closed)
        {
            return MERGEREQUEST_STATUS_OPEN_TO_CLOSED_PREFIX;
        }

        if (oldStatus == MergeRequestStatus.Open && newStatus == MergeRequestStatus.Merged)
        {
            return MERGEREQUEST_STATUS_OPEN_TO_MERGED_PREFIX;
        }

        if (oldStatus == MergeRequestStatus.Closed && newStatus == MergeRequestStatus.Open)
        {
            return MERGEREQUEST_STATUS_CLOSED_TO_OPEN_PREFIX;
        }

        if (oldStatus == MergeRequestStatus.Merged && newStatus == MergeRequestStatus.Open)
        {
            return MERGEREQUEST_STATUS_MERGED_TO_OPEN_PREFIX;
        }

        return string.Empty;
    }
}
