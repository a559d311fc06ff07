using System;
using System.Collections.Generic;

namespace Codice.CM.Common
{
    /// <summary>
    /// The cloaked rules a merge applies, how they match, and the mount they belong to.
    /// </summary>
    [Serializable]
    public class MergeCloakedInfo
    {
        public List<string> CloakedRules;
        public CloakedOptions Options;
        public string MountPath;
    }
}
