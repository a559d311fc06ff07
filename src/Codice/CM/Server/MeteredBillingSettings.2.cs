/*
 * Holds serializable metered-billing configuration: a SKU, a service id, an ingestion topic and a
 * nested set of unit-of-measure labels. Each field starts with a literal default that its
 * DefaultValue attribute repeats.
 */
using System;
using System.ComponentModel;

namespace Codice.CM.Server
{
    [Serializable]
    public class MeteredBillingSettings
    {
        public const string DEFAULT_SKU = "UTY-DEVOPS";
        public const string DEFAULT_SERVICE_ID = "CloudBuild";

        [DefaultValue(DEFAULT_SKU)]
        public string Sku = DEFAULT_SKU;
        [DefaultValue(DEFAULT_SERVICE_ID)]
        public string ServiceId = DEFAULT_SERVICE_ID;
        [DefaultValue("")]
        public string IngestionTopic = "";
        /// <summary>
        /// Set to a new instance, so a freshly built object starts with both unit labels filled in.
        /// </summary>
        [DefaultValue(null)]
        public UnitsOfMeasureSettings UnitsOfMeasure = new UnitsOfMeasureSettings();
    }

    [Serializable]
    public class UnitsOfMeasureSettings
    {
        [DefaultValue("Standard Storage GB")]
        public string Storage = "Standard Storage GB";
        [DefaultValue("Egress GB")]
        public string Egress = "Egress GB";
    }
}
