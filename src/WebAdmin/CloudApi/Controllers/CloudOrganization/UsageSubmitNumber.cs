/*
 * Reads and raises usage submit numbers, per organization or across every organization, through
 * the usage monitor from OrganizationUsageMonitorService.Get(). Each method looks the monitor up
 * again on every call and returns null when it is unavailable. The per-organization methods also
 * return null when the name can't be resolved to an id. Single numbers are wrapped by Build.
 */
using Codice.CM.Server;
using Codice.CM.Server.Cloud;

using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers.CloudOrganization
{
    public class UsageSubmitNumber : IUsageSubmitNumber
    {
        public UsageSubmitNumber(IGetOrganizationId getOrganizationId)
        {
            mGetOrganizationId = getOrganizationId;
        }

        UsageSubmitNumberResponse IUsageSubmitNumber.GetForOrganization(
            string organizationName)
        {
            OrganizationUsageMonitor organizationsUsageMonitorService =
                OrganizationUsageMonitorService.Get();

            // A null monitor gives a null response rather than an exception, so callers must check
            // for null.
            if (organizationsUsageMonitorService == null)
                return null;

            // An unknown organization name also yields null, so callers cannot tell it apart from
            // a missing monitor.
            if (!mGetOrganizationId.TryGetOrganizationId(
                    organizationName, out uint organizationId))
                return null;

            return Build(
                organizationsUsageMonitorService.GetSubmitNumber(organizationId));
        }

        UsageSubmitNumberResponse IUsageSubmitNumber.RaiseForOrganization(
            string organizationName)
        {
            OrganizationUsageMonitor organizationsUsageMonitorService =
                OrganizationUsageMonitorService.Get();

            if (organizationsUsageMonitorService == null)
                return null;

            if (!mGetOrganizationId.TryGetOrganizationId(
                    organizationName, out uint organizationId))
                return null;

            // The response holds whatever number RaiseSubmitNumber returns for this organization.
            return Build(
                organizationsUsageMonitorService.RaiseSubmitNumber(organizationId));
        }

        ServerUsageSubmitNumberResponse IUsageSubmitNumber.GetForEveryOrganization()
        {
            OrganizationUsageMonitor organizationsUsageMonitorService =
                OrganizationUsageMonitorService.Get();

            if (organizationsUsageMonitorService == null)
                return null;

            // Unlike the other methods, this one returns two values in a single response: the
            // floor and the high-water mark.
            return new ServerUsageSubmitNumberResponse()
            {
                SubmitNumber = organizationsUsageMonitorService.GetSubmitNumberFloor(),
                HighWaterMark = organizationsUsageMonitorService.GetSubmitNumberHighWaterMark()
            };
        }

        UsageSubmitNumberResponse IUsageSubmitNumber.RaiseForEveryOrganization(
            long atLeast)
        {
            OrganizationUsageMonitor organizationsUsageMonitorService =
                OrganizationUsageMonitorService.Get();

            if (organizationsUsageMonitorService == null)
                return null;

            // atLeast is passed straight to the monitor; no check is made on its value here.
            return Build(
                organizationsUsageMonitorService.RaiseSubmitNumberForEveryOrganization(atLeast));
        }

        private static UsageSubmitNumberResponse Build(long submitNumber)
        {
            return new UsageSubmitNumberResponse()
            {
                SubmitNumber = submitNumber
            };
        }

        /// <summary>
        /// Used only to turn organization names into numeric ids for the per-organization methods.
        /// </summary>
        private readonly IGetOrganizationId mGetOrganizationId;
    }
}
