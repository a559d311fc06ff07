/*
 * Serializable job-limit settings; each DefaultValue matches the field's own zero or null default,
 * so serializers can omit fields left unset.
 */
namespace Codice.CM.Server
{
    using System.ComponentModel;

    [System.Serializable]
    public class JobsSettings
    {
        [DefaultValue(0)]
        public int MaxConcurrentJobs;

        [DefaultValue(null)]
        public string MinTimeToLiveTimeSpan;

        [DefaultValue(0)]
        public int BusyQueuedJobsThreshold;

        [DefaultValue(0)]
        public int HeavyQueuedJobsThreshold;
    }
}
