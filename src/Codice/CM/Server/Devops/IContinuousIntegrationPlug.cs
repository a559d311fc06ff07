/*
 * Declares async launching of a CI plan and a status lookup by plan name and execution id, with
 * properties passed as a string-to-string Dictionary. IContinuousIntegrationPlugService repeats
 * both calls with a leading ciName argument, so callers of the service name the CI as well as the
 * plan.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Codice.CM.Server.Devops
{
    public interface IContinuousIntegrationPlug
    {
        Task<string> LaunchPlan(
            string planName,
            string objectSpec,
            string comment,
            Dictionary<string, string> properties);

        Task<PlanStatus> GetPlanStatus(
            string planName,
            string executionId);
    }

    public interface IContinuousIntegrationPlugService
    {
        Task<string> LaunchPlan(
            string ciName,
            string planName,
            string objectSpec,
            string comment,
            Dictionary<string, string> properties);

        Task<PlanStatus> GetPlanStatus(
            string ciName,
            string planName,
            string executionId);
    }
}
