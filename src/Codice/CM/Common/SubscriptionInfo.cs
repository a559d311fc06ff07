using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// A user's subscription to a repository and the kind of events it covers.
    /// </summary>
    [Serializable]
    public class SubscriptionInfo
    {
        public SEID User;
        public RepId RepId = RepId.Invalid;
        public SubscriptionType SubscriptionType;
    }
}
