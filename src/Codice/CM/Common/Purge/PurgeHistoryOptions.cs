using System;

namespace Codice.CM.Common.Purge
{
    [Flags]
    [CompatibilityGuid("24b3f56a-7d2e-49f8-8b4c-3f7d5da0a234")]
    public enum PurgeHistoryOptions
    {
        None = 0x00,
        /// <summary>
        /// None sets no bits; 0x01 is the only flag defined so far.
        /// </summary>
        ReturnOnlyIdAndStatusFields = 0x01
    }
}
