using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// An access token a user created: its id, owner, description, and when it was
    /// created, when it expires and when it was last used (all UTC).
    /// </summary>
    [Serializable]
    public class AccessTokenInfo
    {
        public Guid Id;
        public SEID Owner;
        public string Description;
        public DateTime UtcTimeStamp;
        public DateTime ExpirationUtcTimeStamp;
        public DateTime LastUseUtcTimeStamp;
    }
}
