/*
 * Object spec that adds only the lnkName field to RepObjectSpec.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class LinkEntitySpec : RepObjectSpec
    {
        public string lnkName;
    }
}
