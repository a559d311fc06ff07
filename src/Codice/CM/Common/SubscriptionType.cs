using System;


namespace Codice.CM.Common
{
    [Flags, Serializable]
    [CompatibilityGuidAttribute("74c452ea-664e-4759-b92b-885cc63f2051")]
    public enum SubscriptionType : byte
    {
        /// <summary>
        /// 0xFF sets all eight bits, so All also covers flags not yet defined.
        /// </summary>
        All = 0xFF,
        None = 0,
        Reviews = 1 << 0
    }
}
