/*
 * Wraps a console client executable so the rest of the plugin can talk to a remote server through
 * command-line calls. Each helper builds an argument string and hands it to RunRawCommand, which
 * puts the server location first, runs the client through Hal.ProcessExecutor and returns the
 * captured text. Most boolean helpers treat a trimmed, lowercased reply of exactly "ok" as
 * success, while others return the raw text or parse it as a bool or Guid. Each folder-cleaning
 * helper first reads a path with get-config and sends reset-folder only when that value is
 * non-empty. Helpers that send content write it to a random local temp file, pass that path, and
 * delete the file in finally.
 */
using System;
using System.Text;
using System.IO;
using System.Linq;
using System.Threading;

using Codice.LogWrapper;
using Newtonsoft.Json;

using HalPlug.Plans;

namespace HalPlug.Actions.Commands
{
    /// <summary>
    /// Console client wrapper for Hal operations.
    /// </summary>
    internal static class HalCommands
    {
        /// <summary>
        /// Returns the untrimmed status text; the empty status argument leaves a trailing space in
        /// the command, e.g. "status 42 ".
        /// </summary>
        internal static string Status(
            string halClientExe,
            string halServer,
            string actionId)
        {
            return Status(halClientExe, halServer, actionId, string.Empty);
        }

        /// <summary>
        /// Adds the machinereadable flag; HalTestRunner.WaitForTestingFinished searches this output
        /// for FINISHED_TESTING.
        /// </summary>
        internal static string StatusMachineReadable(
            string halClientExe,
            string halServer,
            string actionId)
        {
            return Status(halClientExe, halServer, actionId, "machinereadable");
        }

        internal static void Stop(
            string halClientExe,
            string halServer)
        {
            string cmd = string.Format("stop");
            RunRawCommand(halClientExe, halServer, cmd);
        }

        internal static void Shutdown(
            string halClientExe,
            string halServer)
        {
            string cmd = string.Format("shutdown");
            RunRawCommand(halClientExe, halServer, cmd);
        }

        /// <summary>
        /// Missing, empty or unparseable values all yield false, so the agents count as enabled
        /// only when the global setting clearly says so.
        /// </summary>
        internal static bool AreRemoteBuildAgentsEnabled(
            string halClientExe,
            string halServer)
        {
            string areEnabledValue = GetServerConfigValue(
                halClientExe, halServer, "global",
                "NANT_NETCORE_USE_REMOTE_BUILD_AGENTS");

            if (string.IsNullOrEmpty(areEnabledValue))
                return false;

            // Replace is case-sensitive, so only lowercase yes and no are mapped before
            // bool.TryParse, which itself accepts True/true/TRUE alike.
            areEnabledValue = areEnabledValue.Replace("yes", "true").Replace("no", "false");

            bool bEnabled;
            if (!bool.TryParse(areEnabledValue, out bEnabled))
                return false;

            return bEnabled;
        }

        internal static void CleanAuxWorkFolder(
            string halClientExe,
            string halServer)
        {
            string auxFolder = GetServerConfigValue(
                halClientExe, halServer, "global",
                "AUX_WORK_FOLDER");

            if (string.IsNullOrEmpty(auxFolder))
                return;

            // The path is wrapped in double quotes so that spaces in it do not split it into
            // several command-line arguments.
            ResetFolder(halClientExe, halServer, new string[] { "\"" + auxFolder + "\"" });
        }

        internal static void CleanReleaseResultBackupBasePath(
            string halClientExe,
            string halServer,
            string buildNumber)
        {
            string backupPath = GetServerConfigValue(
                halClientExe, halServer, "localpath",
                "RELEASE_RESULT_BACKUP_BASE_PATH");

            if (string.IsNullOrEmpty(backupPath))
                return;

            // The build number follows the quoted base path as a separate unquoted token, giving
            // e.g. reset-folder "<path>" 1234 after ResetFolder joins the parts with a space.
            ResetFolder(halClientExe, halServer, new string[] { "\"" + backupPath + "\"", buildNumber });
        }

        internal static void CleanInstallersInputPath(
            string halClientExe,
            string halServer)
        {
            string inputPath = GetServerConfigValue(
                halClientExe, halServer, "localpath",
                "INSTALLERS_INPUT_PATH");

            if (string.IsNullOrEmpty(inputPath))
                return;

            ResetFolder(halClientExe, halServer, new string[] { "\"" + inputPath + "\"" });
        }

        /// <summary>
        /// Parts are joined with single spaces and nothing is quoted here, so callers must quote
        /// any part that may contain spaces.
        /// </summary>
        internal static bool CheckFileExists(string halClientExe, string halServer, string[] pathParts)
        {
            string path = string.Join(" ", pathParts);
            return CheckFileExists(halClientExe, halServer, path);
        }

        internal static bool CheckFileExists(string halClientExe, string halServer, string remotePath)
        {
            // An empty or unexpected reply also gives false, because only an exact "ok" after
            // trimming and lowercasing counts.
            string result = RunRawCommand(halClientExe, halServer, "check-file-exists " + remotePath);

            // Expected results
            // "OK" - file exists
            // "NOT OK" - file doesn't exist or the command failed
            return result.Trim().ToLower().Equals("ok");
        }

        /// <summary>
        /// remoteFolder is appended unquoted, and the trimmed reply is returned without any parsing
        /// of sizes.
        /// </summary>
        internal static string GetFreeSizeInfo(string halClientExe, string halServer, string remoteFolder)
        {
            string cmdResult = RunRawCommand(halClientExe, halServer, "get-folder-free-size-info " + remoteFolder);

            return cmdResult.Trim();
        }

        /// <summary>
        /// Returns the client's trimmed, lowercased reply, or an empty string if writing the temp
        /// file or running the client throws.
        /// </summary>
        internal static string CreateRemoteFile(
            string halClientExe,
            string halServer,
            string remoteFolder,
            string remoteFileName,
            string contents)
        {
            // Set before try so finally can test it; File.Exists on an empty string is false, so
            // nothing is deleted if the path was never built.
            string tmpFile = string.Empty;
            try
            {
                tmpFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

                File.WriteAllText(tmpFile, contents);

                string result = RunRawCommand(
                    halClientExe,
                    halServer,
                    string.Format("create-remote-file \"{0}\" \"{1}\" \"{2}\"",
                        remoteFolder, remoteFileName, tmpFile));

                return result.Trim().ToLower();
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error creating remote server file. Folder: [{0}]. File [{1}]. Error: {2}",
                    remoteFolder, remoteFileName, e.Message);
                return string.Empty;
            }
            finally
            {
                // Runs only after RunRawCommand has returned, so the temp file exists for the
                // whole client call.
                if (File.Exists(tmpFile))
                    File.Delete(tmpFile);
            }
        }

        /// <summary>
        /// remoteApp is quoted but remoteArgs are passed verbatim, so callers quote their own
        /// arguments. The full trimmed reply is returned in message either way, and success only
        /// needs it to start with "ok" in any letter case.
        /// </summary>
        internal static bool RunServerCommand(
            string halClientExe,
            string halServer,
            string remoteApp,
            string remoteArgs,
            out string message)
        {
            message = RunRawCommand(
                halClientExe,
                halServer,
                string.Format("run-remote-command \"{0}\" {1}",
                    remoteApp, remoteArgs)).Trim();

            return message.ToLower().StartsWith("ok");
        }

        public static string GetFailures(
            string halClientExe,
            string halServer,
            string actionId)
        {
            return RunRawCommand(halClientExe, halServer, "failures " + actionId);
        }

        /// <summary>
        /// section and key are sent as unquoted tokens; the trimmed reply is the value, and callers
        /// treat an empty reply as unset.
        /// </summary>
        internal static string GetServerConfigValue(string halClientExe, string halServer, string section, string key)
        {
            string cmd = string.Format("get-config {0} {1}", section, key);

            return RunRawCommand(halClientExe, halServer, cmd).Trim();
        }

        internal static bool CheckHosts(string halClientExe, string halServer, string halProgram)
        {
            // Fixed literals fill the name, task count and comment slots, giving e.g. check-hosts
            // NO_NAME task 1 "NO_COMMENTS" "<halProgram>".
            string cmdFormat =
@"check-hosts {0} task {1} ""{2}"" ""{3}""";
            string cmd = string.Format(cmdFormat,
                "NO_NAME",
                "1",
                "NO_COMMENTS",
                halProgram); //hal.EXE is located in the server box!!!!

            string cmdResult = RunRawCommand(halClientExe, halServer, cmd);

            // Expected results
            // "OK" - everything is up and running
            // "NOT OK" - the command failed, check the log to fix the problem
            return cmdResult.Trim().ToLower().Equals("ok");
        }

        internal static string GetHostStatus(string halClientExe, string halServer)
        {
            return RunRawCommand(halClientExe, halServer, "hosts");
        }

        internal static bool UpgradeServer(
            string halClientExe,
            string halServer,
            string args)
        {
            // args are appended verbatim, so any quoting is up to the caller.
            string cmdResult = RunRawCommand(halClientExe, halServer, "upgrade-server " + args);

            // Expected results
            // "OK" - upgrade and restart succesful
            // "NOT OK" - failed. please review the log for the error.
            return cmdResult.Trim().ToLower().Equals("ok");
        }

        /// <summary>
        /// Every helper in this class and the status and failures queries in HalTestRunner go
        /// through here. The boolean that Execute returns is not checked, so callers judge the
        /// outcome only from the output text.
        /// </summary>
        internal static string RunRawCommand(string halClientExe, string halServerLocation, string args)
        {
            string output = string.Empty;
            Hal.ProcessExecutor.Execute(
                halClientExe,
                halServerLocation + " " + args,
                out output);

            return output;
        }

        /// <summary>
        /// Polls the machine-readable status until it starts with expectedStatusPrefix or
        /// maxWaitTime has passed. The time check comes before each sleep, so a run can go up to
        /// one poll interval past the limit; e.g. a 60 s limit with 10 s polls makes about six or
        /// seven queries.
        /// </summary>
        internal static bool WaitForMachineReadableStatus(
            string halClientExe,
            string halServer,
            string actionId,
            string expectedStatusPrefix,
            TimeSpan maxWaitTime,
            int pollIntervalSecs)
        {
            int start = Environment.TickCount;
            // Starts empty, so for any non-empty prefix the loop always sleeps and queries at
            // least once.
            string statusResult = string.Empty;

            while (!statusResult.StartsWith(expectedStatusPrefix))
            {
                // The TickCount difference gives the elapsed milliseconds and is compared with the
                // limit converted to milliseconds.
                if (Environment.TickCount - start > maxWaitTime.TotalMilliseconds)
                    return false;

                Thread.Sleep(pollIntervalSecs * 1000);

                statusResult = RunRawCommand(halClientExe, halServer, "status " + actionId + " machinereadable").Trim();
            }

            return true;
        }

        /// <summary>
        /// successfulBuild is formatted as True or False. Only a reply of "not ok" in any letter
        /// case fails; any other reply, even an empty one, is returned as the URL with true.
        /// </summary>
        internal static bool TryGetBuildUrl(
            string halClientExe,
            string halServer,
            string buildType,
            string buildName,
            bool successfulBuild,
            out string buildUrl)
        {
            buildUrl = null;

            string cmdResult = RunRawCommand(halClientExe, halServer,
                string.Format("get-build-url {0} {1} {2}",
                    buildType, buildName, successfulBuild)).Trim();

            if (cmdResult.ToLower().Equals("not ok"))
                return false;

            buildUrl = cmdResult;

            return true;
        }

        /// <summary>
        /// Succeeds only if the trimmed reply parses as a Guid; otherwise TryParse leaves jobId as
        /// Guid.Empty. Only comment is quoted, so the other values must not contain spaces.
        /// </summary>
        internal static bool InitTestLogBuild(
            string halClientExe,
            string halServer,
            string type,
            string name,
            string changeset,
            string branchName,
            string comment,
            out Guid jobId)
        {
            string cmdResult = RunRawCommand(halClientExe, halServer,
                string.Format("init-test-log {0} {1} {2} {3} \"{4}\"",
                    type, name, changeset, branchName, comment)).Trim();

            return Guid.TryParse(cmdResult, out jobId);
        }

        internal static bool EndJob(
            string halClientExe,
            string halServer,
            Guid jobId,
            bool bIsSuccess)
        {
            // The Guid is sent in its default hyphenated form and bIsSuccess as True or False.
            string cmdResult = RunRawCommand(halClientExe, halServer,
                string.Format("end-job {0} {1}", jobId, bIsSuccess)).Trim();

            return cmdResult.Trim().ToLower().Equals("ok");
        }

        /// <summary>
        /// Serializes only the incidents whose phase is in IncidentRow.LoggeableNonTestingPhases to
        /// a temp JSON file in UTF-16 (Encoding.Unicode) and passes its quoted path to the client.
        /// Returns true only on "ok", false on any exception, and the temp file is removed either
        /// way.
        /// </summary>
        internal static bool LogCompilationResults(
            string halClientExe,
            string halServer,
            string type,
            string name,
            Incidents buildIncidents)
        {
            // Built before try so the full command, with the file path, can be logged in the
            // catch; the file itself is only created inside try.
            string tmpJsonFileName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string cmd = string.Format("log-compilation-results {0} {1} \"{2}\"",
                    type, name, tmpJsonFileName);

            mLog.DebugFormat("About to run [{0}]", cmd);

            try
            {
                string jsonResults = JsonConvert.SerializeObject(
                    buildIncidents.IncidentsList.Where(
                        (i) => IncidentRow.LoggeableNonTestingPhases.Contains(i.Phase)));

                File.WriteAllText(tmpJsonFileName, jsonResults, Encoding.Unicode);

                string cmdResult = RunRawCommand(halClientExe, halServer, cmd);

                return cmdResult.Trim().ToLower().Equals("ok");
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Error running hal command: [{0}]:[{1}]", cmd, e.Message);
                return false;
            }
            finally
            {
                if (File.Exists(tmpJsonFileName))
                    File.Delete(tmpJsonFileName);
            }
        }

        /// <summary>
        /// Joins the parts with single spaces; the public cleaners quote their path parts
        /// beforehand.
        /// </summary>
        static void ResetFolder(
            string halClientExe,
            string halServer,
            string[] pathParts)
        {
            string path = string.Join(" ", pathParts);
            ResetFolder(halClientExe, halServer, path);
        }

        /// <summary>
        /// The reset-folder reply is discarded, so a failed reset is never reported to the caller.
        /// </summary>
        static void ResetFolder(
            string halClientExe,
            string halServer,
            string remotePath)
        {
            RunRawCommand(halClientExe, halServer, "reset-folder " + remotePath);
        }

        /// <summary>
        /// The reply is discarded; WaitRemoteBuildAgentsReady is the separate call that reports
        /// whether the agents came up.
        /// </summary>
        internal static void StartRemoteBuildAgents(string halClientExe, string halServer)
        {
            RunRawCommand(halClientExe, halServer, "start-remote-build-agents");
        }

        internal static void StopRemoteBuildAgents(string halClientExe, string halServer)
        {
            RunRawCommand(halClientExe, halServer, "stop-remote-build-agents");
        }

        /// <summary>
        /// The reply is discarded; WaitMacBuilderReady is the separate call that reports readiness.
        /// </summary>
        internal static void StartMacBuilder(string halClientExe, string halServer)
        {
            HalCommands.RunRawCommand(halClientExe, halServer, "start-macbuilder");
        }

        internal static void StopMacBuilder(string halClientExe, string halServer)
        {
            HalCommands.RunRawCommand(halClientExe, halServer, "stop-macbuilder");
        }

        internal static bool WaitRemoteBuildAgentsReady(string halClientExe, string halServer)
        {
            string cmdResult =
                RunRawCommand(halClientExe, halServer, "wait-for-remote-build-agents-ready");

            // Expected results
            // "OK" - everything is up and running
            // "NOT OK" - the command failed, check the log to fix the problem
            return cmdResult.Trim().ToLower().Equals("ok");
        }

        internal static bool WaitMacBuilderReady(string halClientExe, string halServer)
        {
            string cmdResult =
                RunRawCommand(halClientExe, halServer, "wait-for-macbuilder-ready");

            // Expected results
            // "OK" - everything is up and running
            // "NOT OK" - the command failed, check the log to fix the problem
            return cmdResult.Trim().ToLower().Equals("ok");
        }

        /// <summary>
        /// Shared by both public Status variants; statusArg is either empty or the machinereadable
        /// flag.
        /// </summary>
        static string Status(
            string halClientExe,
            string halServer,
            string actionId,
            string statusArg)
        {
            string cmd = string.Format("status {0} {1}",
                actionId, statusArg);

            return RunRawCommand(halClientExe, halServer, cmd);
        }

        /// <summary>
        /// Used by CreateRemoteFile and LogCompilationResults to record the command and the
        /// exception message on failure.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("HalCommands");
    }
}
