/*
 * Orders queued organizations so that lower-sorting entries are handled first. Errors come first
 * in the order of rules: an organization whose last error is still inside the cooldown threshold
 * sorts after one with no recent error. Among organizations that both have recent errors, the
 * older error sorts first. Otherwise a Processing status sorts first, and among the rest a Move
 * goal sorts before any other goal. Null sorts before any non-null entry.
 */
using System;
using System.Collections.Generic;
namespace Codice.CM.Server.Cloud.OrganizationMoving
{
    public class QueuedOrganizationPriorityComparer :
        IComparer<QueuedOrganization>
    {
        /// <summary>
        /// Fixed when the comparer is built, so every comparison in one sort uses the same "now"
        /// and the order stays consistent.
        /// </summary>
        private readonly DateTime mUtcNow;
        private readonly TimeSpan mThresholdToConsiderErrorRecent;

        public QueuedOrganizationPriorityComparer(
            DateTime utcNow,
            TimeSpan thresholdToConsiderErrorRecent)
        {
            mUtcNow = utcNow;
            mThresholdToConsiderErrorRecent = thresholdToConsiderErrorRecent;
        }

        public int Compare(
            QueuedOrganization left,
            QueuedOrganization right)
        {
            if (ReferenceEquals(left, right))
            {
                return 0;
            }

            if (left == null)
            {
                return -1;
            }

            if (right == null)
            {
                return 1;
            }

            int lastErrorComparison = CompareLastErrorDate(
                left.LastErrorDate,
                right.LastErrorDate,
                mUtcNow,
                mThresholdToConsiderErrorRecent);

            if (lastErrorComparison != 0)
            {
                return lastErrorComparison;
            }

            // Equal statuses leave the goal to decide, in the same way as the fallback below.
            if (left.Status == right.Status)
            {
                if (left.Goal == right.Goal)
                {
                    return 0;
                }

                if (left.Goal == QueuedOrganizationGoal.Move)
                {
                    return -1;
                }

                // Two different goals where neither is Move compare as equal.
                return right.Goal == QueuedOrganizationGoal.Move ?
                    1 :
                    0;
            }

            // Statuses differ here, so a Processing entry wins. If neither side is Processing,
            // only the goal matters.
            if (left.Status == QueuedOrganizationStatus.Processing)
            {
                return -1;
            }

            if (right.Status == QueuedOrganizationStatus.Processing)
            {
                return 1;
            }

            if (left.Goal == right.Goal)
            {
                return 0;
            }

            if (left.Goal == QueuedOrganizationGoal.Move)
            {
                return -1;
            }

            return right.Goal == QueuedOrganizationGoal.Move ?
                1 :
                0;
        }

        /// <summary>
        /// An error is recent while lastError + cooldown &gt; utcNow. For example, with now 12:00
        /// and a cooldown of 10 minutes, an error at 11:55 is recent (12:05 &gt; 12:00) and one at
        /// 11:40 is not (11:50). A left side with an error at 11:55 against a right side with one
        /// at 11:40 returns 1, so left sorts after right.
        /// </summary>
        private static int CompareLastErrorDate(
            DateTime? left,
            DateTime? right,
            DateTime utcNow,
            TimeSpan cooldownPeriodAfterLastError)
        {
            bool leftHasRecentError = left.HasValue &&
                left.Value.Add(cooldownPeriodAfterLastError) > utcNow;
            bool rightHasRecentError = right.HasValue &&
                right.Value.Add(cooldownPeriodAfterLastError) > utcNow;

            if (leftHasRecentError)
            {
                if (!rightHasRecentError)
                {
                    return 1;
                }

                return left.Value.CompareTo(right.Value);
            }

            // Neither side has a recent error, so old errors and missing errors are treated the
            // same.
            if (!rightHasRecentError)
            {
                return 0;
            }

            return -1;
        }
    }
}
