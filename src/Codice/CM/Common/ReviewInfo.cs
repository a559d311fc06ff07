/*
 * Carries a code review's data: title, target, reviewers, comment and pending counts, and
 * merge-request state. A review counts as a merge request whenever MergeRequestStatus is not None.
 * The modification time is kept as raw ticks in an unsigned field. The local getter maps zero
 * ticks to DateTime.MinValue, while the UTC getter returns the ticks as stored.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common
{
    [Serializable]
    public class ReviewInfo : RepObjectInfo
    {
        public string Title;
        public long FIdAssignee;
        public int StatusId;
        public long TargetId;
        public ObjectType TargetType;
        public List<CodeReviewerInfo> Reviewers;
        public int CommentsCount;
        public int UserCommentsCount;
        public int UnresolvedChangesCount;
        public int UnansweredQuestionsCount;
        public MergeRequestStatus MergeRequestStatus;
        /// <summary>
        /// Starts at UNASSIGNED_ID until a destination branch is set.
        /// </summary>
        public long MergeDestinationBranchId = UNASSIGNED_ID;

        /// <summary>
        /// The single assignee that reviews had before they had a list of reviewers.
        /// </summary>
        public SEID Assignee
        {
            get { return mAssignee; }
            set { mAssignee = value; }
        }

        public bool IsMergeRequest
        {
            get { return MergeRequestStatus != MergeRequestStatus.None; }
        }

        /// <summary>
        /// Same effect as the Assignee setter.
        /// </summary>
        public void SetLegacyAssignee(SEID assignee)
        {
            mAssignee = assignee;
        }

        SEID mAssignee;

        ulong mUtcModifiedTicks;
        public ulong mDateClosed;

        public DateTime LocalModifiedTimeStamp
        {
            get
            {
                if (mUtcModifiedTicks == 0)
                    return DateTime.MinValue;

                // new DateTime(ticks) has Kind Unspecified, which ToLocalTime treats as UTC, so
                // the stored ticks are read as a UTC time.
                return new DateTime(
                            (long)mUtcModifiedTicks).ToLocalTime();
            }
        }

        public DateTime UtcModifiedTimeStamp
        {
            get
            {
                return new DateTime(
                    (long)mUtcModifiedTicks);
            }
            set
            {
                // Storing DateTime.MinValue saves 0 ticks, which LocalModifiedTimeStamp then
                // reports as DateTime.MinValue.
                mUtcModifiedTicks = (ulong)value.Ticks;
            }
        }

    }
}
