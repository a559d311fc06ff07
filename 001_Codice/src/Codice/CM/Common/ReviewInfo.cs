using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class ReviewInfo : RepObjectInfo
    {
        public string Title;
        public long FIdAssignee;
        public SEID Assignee;
        public int StatusId;
        public long TargetId;
        public ObjectType TargetType;

        /// <summary>
        /// Raw ticks. Zero means the value was never set.
        /// </summary>
        ulong mUtcModifiedTicks;
        public ulong mDateClosed;

        public DateTime LocalModifiedTimeStamp
        {
            get
            {
                // Zero maps to MinValue rather than being shifted by the local offset.
                if (mUtcModifiedTicks == 0)
                    return DateTime.MinValue;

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
            // Only Ticks are stored, so pass a UTC value. The getter returns a value of
            // unspecified Kind.
            set
            {
                mUtcModifiedTicks = (ulong)value.Ticks;
            }
        }

    }
}
