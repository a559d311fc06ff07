/*
 * Extracts @-mentions from a code review comment and returns the mentioned names that resolve to a
 * security identity in the given organization. Timeline comments are first split by
 * TimelineCommentSpec into a type and the text without its indicator. Review-request timeline
 * entries yield no mentions at all. Each regex match is then looked up through SecurityFactory,
 * and the names that resolve are kept in the order they appear.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Codice.CM.Common;
using SecurityManager;

namespace Codice.CM.Server
{
    public partial class CommentMentionParser
    {
        public static List<string> ParseMentions(
            uint orgId,
            string comment,
            CodeReviewCommentType type)
        {
            MatchCollection matches;

            // remove timeline comment type indicator
            if (type == CodeReviewCommentType.Timeline)
            {
                var (cleanedComment, timelineCommentType) =
                    TimelineCommentSpec.GetCommentValueAndType(comment);

                comment = cleanedComment;

                if (timelineCommentType == TimelineCommentSpec.TimelineCommentType.RequestedReviewFrom
                    || timelineCommentType == TimelineCommentSpec.TimelineCommentType.ReRequestedReviewFrom)
                {
                    // avoid notifications of mentions as reviewers get already
                    // notified when a review is requested or re-requested for them
                    // e.g. "Requested review from @reviewer-plastic"
                    return new List<string>();
                }
            }

            // A mention must start the text or follow whitespace, so "mail@host" never matches.
            // For "hi @dev." the greedy group first takes "dev.", then backtracks to "dev" so that
            // it ends on a word boundary.
            matches = MentionRegex().Matches(comment);
            var parsed = new List<string>(matches.Count);

            foreach (Match match in matches)
            {
                var seid = CheckAndGetSeid(orgId, match);

                if (seid != null)
                {
                    // The name is added as typed, not its SEID. Repeated mentions are not merged,
                    // so "@dev @dev" yields two entries.
                    parsed.Add(match.Groups[1].Value);
                }
            }

            return parsed;
        }

        static SEID CheckAndGetSeid(
            uint orgId,
            Match match,
            bool caseInsensitive = false)
        {
            // The lookup is case-sensitive here because ParseMentions never passes
            // caseInsensitive. A null result drops the match.
            return SecurityFactory.GetSeidFromName(
                orgId,
                match.Groups[1].Value,
                caseInsensitive);
        }

        [GeneratedRegex("(?<=\\s|^)@([^\\s]+\\b)", RegexOptions.Compiled)]
        private static partial Regex MentionRegex();
    }
}
