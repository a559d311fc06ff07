/*
 * Serializable billing settings whose fields start at the same values their DefaultValue
 * attributes declare, with unit names grouped in a nested object.
 */
namespace Codice.CM.Server
{
    using System.ComponentModel;

    [System.Serializable]
    public class MeteredBillingSettings
    {
        /// <summary>
        /// Constants let the initializer and the attribute share one value, since attribute
        /// arguments must be compile-time constants.
        /// </summary>
        public const string DEFAULT_SKU = "UTY-DEVOPS";
        public const string DEFAULT_SERVICE_ID = "CloudBuild";

        [DefaultValue(DEFAULT_SKU)]
        public string Sku = DEFAULT_SKU;

        [DefaultValue(DEFAULT_SERVICE_ID)]
        public string ServiceId = DEFAULT_SERVICE_ID;

        [DefaultValue("")]
        public string IngestionTopic = "";

        [DefaultValue(null)]
        public UnitsOfMeasureSettings UnitsOfMeasure = new();
    }

    [System.Serializable]
    public class UnitsOfMeasureSettings
    {
        [DefaultValue("Standard Storage GB")]
        public string Storage = "Standard Storage GB";
        [DefaultValue("Egress GB")]
        public string Egress = "Egress GB";
    }
}
