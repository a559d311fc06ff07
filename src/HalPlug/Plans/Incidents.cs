/*
 * Records the outcome of each phase of a plan run and judges the run from those outcomes. Every
 * AddIncident overload builds an IncidentRow, makes it the current incident, and logs it. Rows
 * with RUNNING severity stop there, while any other severity replaces the earlier row for the same
 * phase in IncidentsList. Logging writes a short info line, a debug line with the description, a
 * console line, and a report buffer that GetReportText returns. GetMaxLevelIncident ranks FAILURE
 * over CHECKCONNERROR over WARNING over SUCCESS, and IsAcceptableTask accepts only SUCCESS or
 * WARNING.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Codice.LogWrapper;

namespace HalPlug.Plans
{
    /// <summary>
    /// The JsonProperty attributes mark each field for Newtonsoft.Json serialization.
    /// </summary>
    public class IncidentRow
    {
        [Newtonsoft.Json.JsonProperty]
        public Phase Phase;
        [Newtonsoft.Json.JsonProperty]
        public string HumanReadablePhase;
        [Newtonsoft.Json.JsonProperty]
        public IncidentSeverity Severity;
        [Newtonsoft.Json.JsonProperty]
        public string Description;
        [Newtonsoft.Json.JsonProperty]
        public DateTime Timestamp;

        /// <summary>
        /// Holds the check and build phases only; no testing phase appears in it.
        /// </summary>
        internal static List<Phase> LoggeableNonTestingPhases = new List<Phase>{
            Phase.CheckPlasticConnection,
            Phase.CheckLoggerConnection,
            Phase.CheckHosts,
            Phase.CheckFreeSpaceAuxFolder,
            Phase.CheckFreeSpaceReleasesFolder,
            Phase.CheckJunoFreeSize,

            Phase.BuildPlasticTrunkBasedDevStage1,
            Phase.BuildNunitNetFramework,
            Phase.BuildPlasticTrunkBasedDevStage1B,
            Phase.BuildPlasticTrunkBasedDevStage2,
            Phase.BuildPlasticTrunkBasedDevStage3,
            Phase.BuildMac,
            Phase.BuildServerNetCore,
            Phase.BuildClientNetCore,
            Phase.BuildRelease,

            Phase.BuildNunitClient,
            Phase.BuildNunitServer,
            Phase.BuildCm,
            Phase.BuildPlasticGui,
            Phase.BuildGluon,
            Phase.BuildVcsTray,
            Phase.BuildWindowsClient
        };

        /// <summary>
        /// Initial value of CurrentIncident before any AddIncident. It is one shared static
        /// instance that never enters IncidentsList, so its FAILURE severity doesn't affect
        /// GetMaxLevelIncident.
        /// </summary>
        internal static IncidentRow NONE = new IncidentRow
        {
            Phase = Phase.None,
            Description = "none",
            Severity = IncidentSeverity.FAILURE,
            Timestamp = DateTime.MinValue
        };
    }

    internal class Incidents
    {
        /// <summary>
        /// Set by PlanLauncher for build plans and used to tag every log line; while it is null,
        /// the tag prints empty.
        /// </summary>
        internal string TaskNumber;

        internal void AddIncident(Phase phase, IncidentSeverity severity)
        {
            AddIncident(phase, severity, string.Empty);
        }

        /// <summary>
        /// The bool overloads map true to SUCCESS and false to FAILURE.
        /// </summary>
        internal void AddIncident(Phase phase, bool bOk, string description)
        {
            AddIncident(phase, bOk ? IncidentSeverity.SUCCESS : IncidentSeverity.FAILURE, description);
        }

        internal void AddIncident(Phase phase, bool bOk)
        {
            AddIncident(phase, bOk ? IncidentSeverity.SUCCESS : IncidentSeverity.FAILURE, string.Empty);
        }

        internal void AddCheckConnIncident(Phase phase, bool bOk)
        {
            AddCheckConnIncident(phase, bOk, string.Empty);
        }

        /// <summary>
        /// Connection checks map false to CHECKCONNERROR instead of FAILURE; it ranks below FAILURE
        /// in GetMaxLevelIncident but still fails IsAcceptableTask.
        /// </summary>
        internal void AddCheckConnIncident(Phase phase, bool bOk, string description) { 
            AddIncident(phase, bOk ? IncidentSeverity.SUCCESS : IncidentSeverity.CHECKCONNERROR, description);
        }

        internal void AddIncident(Phase phase, IncidentSeverity severity, string description)
        {
            IncidentRow row = new IncidentRow();
            row.Phase = phase;
            // Phases without a translation fall back to the enum name.
            row.HumanReadablePhase = Translations.Get(phase);
            row.Severity = severity;
            row.Description = description;
            row.Timestamp = DateTime.Now;

            // CurrentIncident changes for every severity, RUNNING included, so it tracks the
            // latest event even when the list does not change.
            CurrentIncident = row;

            // RUNNING only marks a phase as started: it is logged and reported but never enters
            // IncidentsList, so it can't change the verdict.
            if (severity == IncidentSeverity.RUNNING)
            {
                LogIncident(row);
                return;
            }

            // Keeps one row per phase. A phase that first fails and is then recorded again as a
            // success ends as SUCCESS, and its new row moves to the end of the list.
            IncidentRow preexistingRow = null;
            foreach (IncidentRow existingRow in IncidentsList)
            {
                if (existingRow.Phase != phase)
                    continue;

                preexistingRow = existingRow;
                break;
            }

            if (preexistingRow != null)
                IncidentsList.Remove(preexistingRow);

            IncidentsList.Add(row);
            LogIncident(row);
        }

        internal bool IsAcceptableTask()
        {
            IncidentSeverity maxLevelIncident = GetMaxLevelIncident();

            if (maxLevelIncident == IncidentSeverity.SUCCESS)
                return true;

            if (maxLevelIncident == IncidentSeverity.WARNING)
                return true;

            return false;
        }

        internal string GetReportText()
        {
            return mReportBuilder.ToString();
        }

        /// <summary>
        /// Example: rows WARNING, CHECKCONNERROR and SUCCESS give CHECKCONNERROR, while any FAILURE
        /// row returns FAILURE at once; an empty list yields SUCCESS.
        /// </summary>
        internal IncidentSeverity GetMaxLevelIncident()
        {
            IncidentSeverity result = IncidentSeverity.SUCCESS;

            foreach (IncidentRow incidentRow in IncidentsList)
            {
                if (incidentRow.Severity == IncidentSeverity.FAILURE)
                    return IncidentSeverity.FAILURE;
                
                // CHECKCONNERROR overrides WARNING wherever it appears, and a later WARNING can't
                // lower it because WARNING only replaces SUCCESS.
                if (incidentRow.Severity == IncidentSeverity.CHECKCONNERROR)
                {
                    result = IncidentSeverity.CHECKCONNERROR;
                    continue;
                }

                if (incidentRow.Severity == IncidentSeverity.WARNING &&
                    result == IncidentSeverity.SUCCESS)
                    result = IncidentSeverity.WARNING;
            }

            return result;
        }

        void LogIncident(IncidentRow row)
        {
            // The description is bracketed only when present, and only the debug line and the
            // report carry it.
            string description = 
                string.IsNullOrEmpty(row.Description) ?
                    string.Empty : " [" + row.Description + "]";

            string formattedMessage = "[Task:{0}] - {1} -> {2}{3}";

            // Console layout left-aligns the severity in 7 characters and the phase in 24, then
            // the task number; e.g. FAILURE for CheckHosts prints "FAILURE -> CheckHosts", padding
            // to 24 characters, two spaces and the bracketed task number.
            string formattedConsoleLogMessage = "{2,-7} -> {1,-24}  [{0}]";

            // The info line gets an empty fourth argument, so it never shows the description.
            mLog.InfoFormat(
                formattedMessage, TaskNumber, row.Phase, row.Severity.ToString(), string.Empty);

            string debugMessageLog = string.Format(formattedMessage,
                TaskNumber, row.Phase, row.Severity.ToString(), description);
            
            mLog.DebugFormat(debugMessageLog);

            // Every logged row, RUNNING ones included, stays in the report in order of arrival,
            // even rows later replaced in IncidentsList.
            mReportBuilder.AppendLine(debugMessageLog);

            Console.WriteLine(
                formattedConsoleLogMessage, 
                TaskNumber, row.Phase, row.Severity.ToString());
        }

        internal IncidentRow CurrentIncident = IncidentRow.NONE;
        internal List<IncidentRow> IncidentsList = new List<IncidentRow>();

        StringBuilder mReportBuilder = new StringBuilder();

        static readonly ILog mLog = LogManager.GetLogger("Incidents");
        
        /// <summary>
        /// Maps phases to the readable text stored on each row as HumanReadablePhase.
        /// </summary>
        static class Translations
        {
            internal static string Get(Phase phase)
            {
                if (!mTranslations.ContainsKey(phase))
                    return phase.ToString();

                return mTranslations[phase];
            }

            static Dictionary<Phase, string> mTranslations = new Dictionary<Phase, string>
            {
                { Phase.None, "none" },
                { Phase.CheckPlasticConnection, "Checking connection to PlasticSCM server"},
                { Phase.CheckLoggerConnection, "Checking TTS testlogger connection"},
                { Phase.CheckHosts, "Checking testing hosts connectivity"},
                { Phase.BuildRelease, "Building Release" },
                { Phase.TestStageReleasePlastic, "Running release tests" },
                { Phase.BuildPlasticTrunkBasedDevStage1, "Compiling nunit tests (including netframework)" },
                { Phase.BuildNunitNetFramework, "Compiling nunit tests (only netframework) and pnunit" },
                { Phase.BuildPlasticTrunkBasedDevStage1B, "Compiling nunit tests" },
                { Phase.TestStage1PlasticShort, "Running basic NUnit tests - short lasting batch (client)" },
                { Phase.TestStage1PlasticLong, "Running basic NUnit tests - long lasting batch (server and plugin)" },
                { Phase.BuildPlasticTrunkBasedDevStage2, "Compiling plugins (netframework) and netcore GUI apps" },
                { Phase.BuildPlasticTrunkBasedDevStage3, "Creating basic windows installer, linux tar.gz's and bundle for cloud testing" },
                { Phase.BuildMac, "Creating Mac installers" },
                { Phase.TestStage2Plastic, "Running GUI, smoke, install-windows and nunit backend tests" },
                { Phase.TestStage2PlasticRetry, "Retrying failed tests" },
                { Phase.TestStageReleasePlasticRetry, "Retrying failed release tests" },
                { Phase.CheckFreeSpaceAuxFolder, "Checking enough free space for hal trunk log folder" },
                { Phase.CheckFreeSpaceReleasesFolder, "Checking enough free space for generating a release" },
                { Phase.BuildServerNetCore, "Building Server netcore targets (windows, osx and linux-x64)"},
                { Phase.BuildClientNetCore, "Building Client netcore targets (windows, osx and linux-x64)" },
                { Phase.UpgradeServer, "Upgrading production Plastic SCM server binaries" },
                { Phase.PostReleaseNotesCheckin, "Checkin release notes after successful release" },
                { Phase.PostLoadTestCheckin, "Checkin load tests results after successful release" },
                { Phase.UploadToAmazonS3Bucket, "Uploading release to Amazon S3 Bucket storage"},
                { Phase.BuildNunitClient, "Compiling nunit client"},
                { Phase.BuildNunitServer, "Compiling nunit server"},
                { Phase.BuildCm, "Compiling command line client (cm)"},
                { Phase.BuildPlasticGui, "Compiling plastic gui"},
                { Phase.BuildGluon, "Compiling gluon"},
                { Phase.BuildVcsTray, "Compiling vcstray"},
                { Phase.BuildWindowsClient, "Compiling windows client non-single-file"},
            };
        }
    }
}
