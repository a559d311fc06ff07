/*
 * Object spec that adds only the markerName field to RepObjectSpec.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class MarkerSpec : RepObjectSpec
    {
        public string markerName;
    }
}
