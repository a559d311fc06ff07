/*
 * Serializable token-validation settings: a key-set URL with no default, the accepted issuers as
 * one comma-joined string, and three key-refresh durations kept as hh:mm:ss text, such as 06:00:00
 * for six hours.
 */
using System;
using System.ComponentModel;

namespace Codice.CM.Server
{
    [Serializable]
    public class UnityTokenSettings
    {
        [DefaultValue(null)]
        public string JwksUrl;
        [DefaultValue("unity-services-foundation,unity-ads")]
        public string ValidIssuers = "unity-services-foundation,unity-ads";
        [DefaultValue("06:00:00")]
        public string KeysRefreshTimeSpan = "06:00:00";
        [DefaultValue("00:05:00")]
        public string KeysOnDemandRefreshThrottleTimeSpan = "00:05:00";
        [DefaultValue("00:00:10")]
        public string KeysOnDemandRefreshWaitTimeoutTimeSpan = "00:00:10";
    }
}
