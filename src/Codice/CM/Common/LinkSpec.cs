/*
 * Object spec that adds no members to RepObjectSpec.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class LinkSpec : RepObjectSpec
    {
        public LinkSpec()
        {
        }
    }
}
