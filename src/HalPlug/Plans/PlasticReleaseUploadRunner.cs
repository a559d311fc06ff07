/*
 * Starts an upload of the given build numbers on the hal server and follows it to completion,
 * recording each stage as an incident. The raw output of the upload command serves as the action
 * id for two bounded waits: 15 seconds for the run to start and an hour for it to finish. The
 * final machine-readable status decides success.
 */
using System;

using HalPlug.Actions.Commands;

namespace HalPlug.Plans
{
    /// <summary>
    /// Runs a release upload to AWS S3 bucket
    /// </summary>
    internal static class PlasticReleaseUploadRunner
    {
        internal static void Upload(
            string halClientExe,
            string halServer,
            string fullBuildNumbers,
            Incidents incidents)
        {
            Phase testingPhase = Phase.UploadToAmazonS3Bucket;

            string actionId = RunUpload(
                halClientExe, halServer, fullBuildNumbers);

            // On a failed start, the raw command output appears as Output, since it is also the
            // action id that could not be tracked.
            if (!WaitUploadStarted(halClientExe, halServer, actionId))
            {
                incidents.AddIncident(
                    testingPhase, false,
                    string.Format(
                        "Unable to launch uploading to Amazon S3:. Output: {0} - Status:{1}",
                        actionId, HalCommands.Status(halClientExe, halServer, actionId)));
                return;
            }

            incidents.AddIncident(testingPhase, IncidentSeverity.RUNNING);

            if (!WaitUploadFinished(halClientExe, halServer, actionId))
            {
                incidents.AddIncident(
                    testingPhase, false, 
                    string.Format(
                        "Timeout uploading to Amazon S3. Aborting Upload! Current status:{0}",
                        HalCommands.Status(halClientExe, halServer, actionId)));
                return;
            }

            string statusMachineReadable = HalCommands.StatusMachineReadable(
                halClientExe, halServer, actionId).Trim();
            // Success requires the trimmed status to equal FINISHED_UPLOAD_OK exactly. Any other
            // finished status is recorded as failed, with the full status text.
            bool bIsSuccess = statusMachineReadable == "FINISHED_UPLOAD_OK";

            incidents.AddIncident(
                testingPhase, bIsSuccess,
                HalCommands.Status(halClientExe, halServer, actionId));
        }

        internal static string RunUpload(
            string halClientExe, string halServer, string fullVersionNumbers)
        {
            return HalCommands.RunRawCommand(
                halClientExe, halServer, string.Format("upload {0}", fullVersionNumbers));
        }

        static bool WaitUploadStarted(
            string halClientExe, string halServer, string actionId)
        {
            return HalCommands.WaitForMachineReadableStatus(
                halClientExe, halServer, actionId, "RUNNING_UPLOAD",
                new TimeSpan(0, 0, 15),
                1//15 seconds
                );
        }

        static bool WaitUploadFinished(
            string halClientExe, string halServer, string actionId)
        {
            // The awaited status FINISHED_UPLOAD_ names no outcome; whether the upload succeeded
            // is decided after this wait.
            return HalCommands.WaitForMachineReadableStatus(
                halClientExe, halServer, actionId, "FINISHED_UPLOAD_",
                new TimeSpan(1, 0, 0),
                60//1 hour
                );
        }
    }
}
