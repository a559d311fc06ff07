/*
 * Declares per-organization lookups that return the issue tracker, notifier and continuous
 * integration plug services.
 */
namespace Codice.CM.Server.Devops
{
    public interface IGetPlugServicesForOrganization
    {
        IIssueTrackerPlugService GetIssueTrackerPlugServiceForOrganization(uint orgId);
        INotifierPlugService GetNotifierPlugServiceForOrganization(uint orgId);
        IContinuousIntegrationPlugService GetContinuousIntegrationPlugServiceForOrganization(uint orgId);
    }
}
