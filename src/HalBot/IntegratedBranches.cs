/*
 * Carries the Plastic lookup outcome, which is the last label name and the branch names integrated
 * since that label.
 */
using System.Collections.Generic;

namespace HalBot
{
    internal class IntegratedBranches
    {
        internal Result Plastic;

        internal bool IsEmpty()
        {
            if (Plastic == null)
                return true;

            // A null Plastic and an empty list both count as empty.
            return Plastic.IntegratedBranches.Count == 0;
        }

        internal class Result
        {
            internal List<string> IntegratedBranches = new List<string>();
            internal string LastLabel;
        }
    }
}
