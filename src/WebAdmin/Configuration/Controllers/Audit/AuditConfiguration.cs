/*
 * Moves the audit log settings (level, file, maximum size and number of files) between the server
 * configuration file and the web model. Save reloads the file and changes only these fields, and
 * Validate requires a log file whenever auditing is on.
 */
using WebAdmin.Configuration.Models;

using Codice.CM.Server;

namespace WebAdmin.Configuration.Controllers.Audit
{
    public class AuditConfiguration
    {
        public static AuditConfigurationModel Load(string serverConfFilePath)
        {
            ServerConfigData serverConf = ServerConfigDataFile.Load(serverConfFilePath);

            // The stored integer level is cast straight to the enum, so each stored number maps to
            // the AuditLevel member with that value.
            AuditConfigurationModel model = new AuditConfigurationModel
            {
                Level = (AuditLevel)serverConf.AuditLogLevel
            };
            model.LogFile = serverConf.AuditLogFile;
            model.MaxLogFileSizeInMB = serverConf.AuditLogMaxSizeInMB;
            model.MaxLogFiles = serverConf.AuditLogMaxFiles;

            return model;
        }

        public static void Save(
            AuditConfigurationModel model, string serverConfFilePath)
        {
            ServerConfigData serverConf =
                ServerConfigDataFile.Load(serverConfFilePath);

            // A null file becomes an empty string, and surrounding whitespace is trimmed before
            // the value is stored.
            serverConf.AuditLogFile = model.LogFile == null ?
                string.Empty : model.LogFile.Trim();

            serverConf.AuditLogLevel = (int) model.Level;
            serverConf.AuditLogMaxSizeInMB = model.MaxLogFileSizeInMB;
            serverConf.AuditLogMaxFiles = model.MaxLogFiles;

            ServerConfigDataFile.Save(
                serverConfFilePath, serverConf);
        }

        public static bool Validate(
            AuditConfigurationModel model, out string errorMessage)
        {
            errorMessage = string.Empty;

            // A log file is required only while auditing is on. With Level0, any LogFile passes.
            if (model.Level == AuditLevel.Level0)
                return true;

            // At any level other than Level0, a non-empty LogFile passes. Validate checks the
            // untrimmed value, so a file name made only of spaces passes here.
            if (!string.IsNullOrEmpty(model.LogFile))
                return true;

            errorMessage = "The log file must be specified.";
            return false;
        }
    }
}
