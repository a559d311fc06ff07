/*
 * Asks the hal server to upgrade itself, choosing the netcore variant when configured, and records
 * the outcome as an incident. A failed upgrade is reported as a warning, not a failure.
 */
using HalPlug.Actions.Commands;

namespace HalPlug.Plans
{
    internal static class ServerPlan
    {
        internal static void RunUpgrade(
            string halClientExe,
            string halServer,
            string buildNumber,
            string comment,
            Incidents incidents,
            bool bUseServerNetCore)
        {
            string objectType = bUseServerNetCore ? "netcore" : string.Empty;

            if (HalCommands.UpgradeServer(
                    halClientExe, halServer, objectType))
            {
                incidents.AddIncident(Phase.UpgradeServer, IncidentSeverity.SUCCESS);
                return;
            }

            incidents.AddIncident(
                Phase.UpgradeServer, IncidentSeverity.WARNING,
                "The production server cannot be upgraded.");
        }
    }
}
