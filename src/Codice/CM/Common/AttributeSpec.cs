/*
 * A serializable repository object spec that identifies an attribute by its name.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class AttributeSpec : RepObjectSpec
    {
        public string Name;
    }
}
