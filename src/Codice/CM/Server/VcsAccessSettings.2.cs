/*
 * Serializable version-control access settings: a base URL, key id, secret and private-key path,
 * all null unless configured, plus three durations held as hh:mm:ss text.
 */
using System;
using System.ComponentModel;

namespace Codice.CM.Server
{
    [Serializable]
    public class VcsAccessSettings
    {
        [DefaultValue(null)]
        public string BaseUrl;
        [DefaultValue(null)]
        public string KeyId;
        [DefaultValue(null)]
        public string SecretKey;
        [DefaultValue(null)]
        public string CredentialsPrivateKeyPath;

        [DefaultValue("00:30:00")]
        public string CacheTimeToLiveTimeSpan = "00:30:00";
        /// <summary>
        /// One minute, a thirtieth of the 00:30:00 in CacheTimeToLiveTimeSpan.
        /// </summary>
        [DefaultValue("00:01:00")]
        public string FailureCacheTimeToLiveTimeSpan = "00:01:00";
        [DefaultValue("00:00:30")]
        public string RequestTimeoutTimeSpan = "00:00:30";
    }
}
