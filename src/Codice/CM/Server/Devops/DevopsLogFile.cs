/*
 * Writes and reads one append-only text log per plug, in a logs folder under the devops path that
 * is created on demand. Each LogMessage call opens the file, writes a local timestamp, a dash and
 * the formatted message as one line, and closes the file again, so no handle stays open between
 * calls. The file name comes from DevopsStoragePath.GetLogFileNameFromName.
 */
using System;
using System.IO;

namespace Codice.CM.Server.Devops
{
    public static class DevopsLogFile
    {
        public static void LogMessage(
            string devopsPath,
            string plugName,
            string messageFormat,
            params object[] messageArgs)
        {
            using (StreamWriter sw = BuildLogWriter(
                       devopsPath,
                       plugName))
            {
                // The timestamp is in local time, formatted as year-month-day
                // hour:minute:second,milliseconds.
                sw.Write(string.Format(
                             "{0} - ",
                             DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss,fff")));

                // messageArgs fill the composite format placeholders. A placeholder index beyond
                // the supplied arguments throws FormatException.
                sw.WriteLine(
                    messageFormat,
                    messageArgs);
            }
        }

        public static string ReadLogFile(
            string devopsPath,
            string plugName)
        {
            string filePath = GetLogFileFullPath(
                devopsPath,
                plugName);

            // A plug that has never logged reads as an empty string, not an error.
            if (!File.Exists(filePath))
                return string.Empty;

            return File.ReadAllText(filePath);
        }

        static StreamWriter BuildLogWriter(
            string devopsPath,
            string plugName)
        {
            // true opens the file in append mode and creates it if needed.
            return new StreamWriter(
                GetLogFileFullPath(
                    devopsPath,
                    plugName),
                true);
        }

        static string GetLogFileFullPath(
            string devopsPath,
            string plugName)
        {
            string logsDir = Path.Combine(
                devopsPath,
                LOGS_FOLDER);

            if (!Directory.Exists(logsDir))
                Directory.CreateDirectory(logsDir);

            string fileName = DevopsStoragePath.GetLogFileNameFromName(
                plugName);
            return Path.Combine(
                logsDir,
                fileName);
        }

        const string LOGS_FOLDER = "logs";
    }
}
