/*
 * A serializable base spec for branches that adds nothing to RepObjectSpec except an empty
 * constructor.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class BranchSpec : RepObjectSpec
    {
        public BranchSpec()
        {
        }
    }
}
