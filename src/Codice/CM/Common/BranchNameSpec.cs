/*
 * A branch spec that identifies a branch by its name string.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class BranchNameSpec : BranchSpec
    {
        public string brName;
    }
}
