/*
 * Serializable access settings: endpoint, key and key-path strings default to null, while the
 * three durations start at fixed hh:mm:ss values.
 */
namespace Codice.CM.Server
{
    using System.ComponentModel;

    [System.Serializable]
    public class VcsAccessSettings
    {
        [DefaultValue(null)]
        public string BaseUrl;

        [DefaultValue(null)]
        public string IntegrationManagerBaseUrl;

        [DefaultValue(null)]
        public string KeyId;

        [DefaultValue(null)]
        public string SecretKey;

        [DefaultValue(null)]
        public string CredentialsPrivateKeyPath;

        [DefaultValue("00:30:00")]
        public string CacheTimeToLiveTimeSpan = "00:30:00";

        /// <summary>
        /// This time to live defaults to one minute, a thirtieth of the thirty-minute one above.
        /// </summary>
        [DefaultValue("00:01:00")]
        public string FailureCacheTimeToLiveTimeSpan = "00:01:00";

        [DefaultValue("00:00:30")]
        public string RequestTimeoutTimeSpan = "00:00:30";
    }
}
