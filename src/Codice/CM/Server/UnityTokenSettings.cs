/*
 * Serializable token-validation settings kept as strings; each initializer repeats its
 * DefaultValue so serializers can skip unchanged values.
 */
namespace Codice.CM.Server
{
    using System.ComponentModel;

    [System.Serializable]
    public class UnityTokenSettings
    {
        [DefaultValue(null)]
        public string JwksUrl;

        [DefaultValue("unity-services-foundation,unity-ads")]
        public string ValidIssuers = "unity-services-foundation,unity-ads";

        /// <summary>
        /// Spans are TimeSpan-style hh:mm:ss text: 06:00:00 is six hours, 00:00:10 ten seconds.
        /// </summary>
        [DefaultValue("06:00:00")]
        public string KeysRefreshTimeSpan = "06:00:00";

        [DefaultValue("00:05:00")]
        public string KeysOnDemandRefreshThrottleTimeSpan = "00:05:00";

        [DefaultValue("00:00:10")]
        public string KeysOnDemandRefreshWaitTimeoutTimeSpan = "00:00:10";
    }
}
