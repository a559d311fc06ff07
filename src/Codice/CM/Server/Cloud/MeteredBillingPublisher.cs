// Plain stand-in for the metered billing publisher: the billing service is not rebuilt. Usage
// messages are neither built nor sent to any topic; every enqueue and flush answers that nothing
// was published, so callers keep their pending values. Only the merge of the organization update
// with its no-project update, which the usage files also rely on, does real work.
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.CM.Server.Cloud
{
    internal class MeteredBillingPublisher
    {
        internal MeteredBillingPublisher(PubSubConfig pubSubConfig, DateTimeOffset eventTime)
        {
            mPubSubConfig = pubSubConfig;
            mEventTime = eventTime;
        }

        /// <summary>
        /// The organization update plus the update of the usage assigned to no project
        /// (Guid.Empty), as a new UsageUpdate; neither argument is changed.
        /// </summary>
        internal static UsageUpdate MergeOrgWithNoProjectUpdate(
            UsageUpdate orgUpdate,
            Dictionary<Guid, UsageUpdate> projectUpdates)
        {
            UsageUpdate result = new UsageUpdate();
            result.Add(orgUpdate);

            UsageUpdate noProjectUpdate;
            if (projectUpdates != null &&
                projectUpdates.TryGetValue(Guid.Empty, out noProjectUpdate))
            {
                result.Add(noProjectUpdate);
            }

            return result;
        }

        internal void EnqueueUsageUpdateMessages(
            uint orgId,
            string unityOrgId,
            OrganizationUsageUpdateResult usageUpdateResult)
        {
            if (!mPubSubConfig.IsActive || !usageUpdateResult.HasChanges)
                return;

            mLog.DebugFormat(
                "The usage update of organization {0} at {1:o} is not published: there is no billing service.",
                orgId, mEventTime);
        }

        internal bool EnqueueUsageBaselineMessages(
            string unityOrgId,
            long orgNumber,
            Guid projectId,
            UsageUpdate usageUpdate)
        {
            return false;
        }

        internal bool FlushMessages()
        {
            return false;
        }

        readonly PubSubConfig mPubSubConfig;
        readonly DateTimeOffset mEventTime;

        static readonly ILog mLog = LogManager.GetLogger("Usage");
    }
}
