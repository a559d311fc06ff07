/*
 * Immutable record of a Git tag's target SHA, comment, owner and timestamp. The constructor sets
 * these values once without checking them, and read-only properties expose them.
 */
namespace Codice.Foreign
{
    public class GitTagExtendedInfo
    {
        public string Comment { get { return mComment; } }
        public string Owner { get { return mOwner; } }
        public long TimeStamp { get { return mTimeStamp; } }
        public string TargetSha { get { return mTargetSha; } }

        public GitTagExtendedInfo(string target, string comment, string owner, long timeStamp)
        {
            mTargetSha = target;
            mComment = comment;
            mOwner = owner;
            mTimeStamp = timeStamp;
        }

        string mComment;
        string mOwner;
        long mTimeStamp;
        string mTargetSha;
    }
}
