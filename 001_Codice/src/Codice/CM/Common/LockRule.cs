using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// The lock server, rules and head requirement are fixed at construction and are read-only
    /// afterwards.
    /// </summary>
    [Serializable]
    public class LockRule
    {
        public string LockServer { get { return mLockServer; } }
        public string Rules { get { return mRules; } }
        public bool RequireHead { get { return mRequireHead; } }

        public LockRule(string lockServer, string rules, bool requireHead)
        {
            mLockServer = lockServer;
            mRules = rules;
            mRequireHead = requireHead;
        }

        string mLockServer;
        string mRules;
        bool mRequireHead;
    }
}
