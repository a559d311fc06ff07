/*
 * Runs post-release check-ins on the hal server and records their results as incidents. Each entry
 * point in the nested Plastic class picks its phase, then hands off to a private helper. The
 * helper looks up the CM_EXECUTABLE path in the server's toolsconfig and runs version-control
 * commands on the server through HalCommands.RunServerCommand. Problems are reported as warnings
 * rather than failures, and a successful check-in adds a SUCCESS incident with an empty message.
 */
using HalPlug.Actions.Commands;
using HalPlug.Plans;

namespace HalPlug.Actions
{
    internal static class PostReleaseActions
    {
        internal static class Plastic
        {
            internal static void SubmitReleaseNotesFile(
                string halClientExe,
                string halServer,
                Incidents incidents,
                string releaseNotesContents,
                string buildNumber)
            {
                Phase phase = Phase.PostReleaseNotesCheckin;

                // The file is created in the server's PLASTIC_RELEASE_NOTES_DIR and named after
                // the build number, so build number 1234 gives 1234.txt. An empty returned path
                // means creation failed, and the add and check-in are then skipped.
                string remoteReleaseNoteFile = HalCommands.CreateRemoteFile(
                    halClientExe, halServer,
                    HalCommands.GetServerConfigValue(halClientExe, halServer,
                        "localpath", "PLASTIC_RELEASE_NOTES_DIR"),
                    buildNumber + ".txt",
                    releaseNotesContents);

                if (string.IsNullOrEmpty(remoteReleaseNoteFile))
                {
                    incidents.AddIncident(
                        phase, IncidentSeverity.WARNING,
                        string.Format(
                            "Unable to create remote release notes of buildNumber [{0}]",
                            buildNumber));
                    return;
                }

                AddCheckinRemoteReleaseNotesFile(
                    halClientExe, halServer, incidents, phase, remoteReleaseNoteFile);
            }

            internal static void CheckoutCheckinPath(
                string halClientExe, string halServer,
                Incidents incidents,
                string remoteResultsDir)
            {
                // Uses the load-test check-in phase, so this result is reported apart from
                // release-notes check-ins.
                Phase phase = Phase.PostLoadTestCheckin;
                CheckoutCheckinRemotePath(
                    halClientExe, halServer, incidents, phase, remoteResultsDir);
            }
        }

        static void AddCheckinRemoteReleaseNotesFile(
            string halClientExe, string halServer, Incidents incidents,
            Phase phase,
            string remoteReleaseNoteFile)
        {
            string logFile = HalCommands.GetServerConfigValue(
                halClientExe, halServer, "toolsconfig", "CM_EXECUTABLE");
            // The file must be added before it can be checked in. A failed add records its output
            // and skips the check-in.
            string cmCommand = string.Format("add \"{0}\"", remoteReleaseNoteFile);
            string cmOutput;
            bool bExecuted = HalCommands.RunServerCommand(
                halClientExe, halServer, logFile, cmCommand, out cmOutput);

            if (!bExecuted)
            {
                incidents.AddIncident(
                    phase, IncidentSeverity.WARNING,
                    string.Format("Error adding file [{0}] : {1}",
                        remoteReleaseNoteFile, cmOutput));
                return;
            }

            cmCommand = string.Format("ci \"{0}\"", remoteReleaseNoteFile);
            bExecuted = HalCommands.RunServerCommand(
                halClientExe, halServer, logFile, cmCommand, out cmOutput);

            incidents.AddIncident(
                Phase.PostReleaseNotesCheckin,
                bExecuted ? IncidentSeverity.SUCCESS : IncidentSeverity.WARNING,
                bExecuted ? string.Empty : string.Format("Error checking-in file [{0}] : {1}",
                    remoteReleaseNoteFile, cmOutput));
        }

        static void CheckoutCheckinRemotePath(
            string halClientExe, string halServer, Incidents incidents,
            Phase phase,
            string remotePath)
        {
            string checkoutOutput = string.Empty;
            string checkinOutput = string.Empty;

            string cmExe = HalCommands.GetServerConfigValue(
                halClientExe, halServer, "toolsconfig", "CM_EXECUTABLE");

            // The checkout runs recursively over the path and its result does not stop the method.
            // Only the check-in result decides the incident, and the warning text carries both
            // outputs.
            string cmCommand = string.Format("checkout -R \"{0}\"", remotePath);
            HalCommands.RunServerCommand(
                halClientExe, halServer, cmExe, cmCommand, out checkoutOutput);

            cmCommand = string.Format("ci \"{0}\"", remotePath);
            bool bExecuted = HalCommands.RunServerCommand(
                halClientExe, halServer, cmExe, cmCommand, out checkinOutput);

            incidents.AddIncident(
                phase,
                bExecuted ? IncidentSeverity.SUCCESS : IncidentSeverity.WARNING,
                bExecuted ? string.Empty : string.Format("Error checking-in file [{0}] : {1} {2}",
                    remotePath, checkoutOutput, checkinOutput));
        }
    }
}
