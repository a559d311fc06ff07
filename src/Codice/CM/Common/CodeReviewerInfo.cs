using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// A reviewer of a code review and the status the reviewer gave it.
    /// </summary>
    [Serializable]
    public class CodeReviewerInfo
    {
        public SEID Reviewer;
        public CodeReviewStatus Status;
    }
}
