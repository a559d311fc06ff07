using System;

namespace Codice.CM.Common.Purge
{
    [Flags]
    [CompatibilityGuid("b7f7aa29-62f9-4f34-8396-91765233beac")]
    public enum PurgeReportOptions
    {
        None = 0x00,
        IncludeItems = 0x01,
        /// <summary>
        /// 0x03 includes the IncludeItems bit, so IncludeRevisions always implies IncludeItems.
        /// </summary>
        IncludeRevisions = 0x03
    }
}
