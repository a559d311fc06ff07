/*
 * A branch spec that identifies a branch by its GUID.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class BranchGuidSpec : BranchSpec
    {
        public Guid brGuid;
    }
}
