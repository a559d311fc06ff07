/*
 * Gathers support diagnostics into one zip: the OS version, process and client statistics, the
 * server, network and file-system configuration files, and log files written in the last 24 hours.
 * Create stages everything in a new GUID-named folder under the temp path, zips that folder to the
 * requested path, and removes the staging folder in the finally block. Any failure while staging
 * or zipping is logged and swallowed, so the caller gets no exception and may find no bundle at
 * filePath. Source files that do not exist are logged and left out, and the bundle continues
 * without them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Codice.Utils;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public static class SupportInfoBundle
    {
        public static void Create(string filePath)
        {
            // A new GUID on each call keeps repeated or concurrent bundles from sharing a staging
            // folder.
            string tempFolder = Path.Combine(TempPath.GetTempPath(), Guid.NewGuid().ToString());
            
            try
            {
                Directory.CreateDirectory(tempFolder);

                CopyServerInformation(tempFolder);

                CopyServerProcessInfo(tempFolder);

                CopyConfigFiles(tempFolder);

                CopyLogsFromLast24Hours(tempFolder);

                Codice.Utils.ZipUtils.Zip(filePath, tempFolder);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("The bundle couldn't be created. Error: {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
            }
            finally
            {
                // Runs after both success and failure; DeleteDirectory logs instead of throwing,
                // so a cleanup problem never escapes Create.
                DeleteDirectory(tempFolder);
            }
        }

        static void CopyServerInformation(string folderPath)
        {
            string serverInformationFilePath = Path.Combine(folderPath, SERVER_INFORMATION_FILE_NAME);
            File.WriteAllText(serverInformationFilePath, OSVersionName.GetOSVersionName());
        }

        static void CopyServerProcessInfo(string folderPath)
        {
            string serverProcessInformationFilePath = Path.Combine(folderPath, SERVER_PROCESS_INFO_FILE_NAME);

            StringBuilder stringBuilder = new StringBuilder();

            // The printer appends each formatted line to the same builder, so the four reports
            // below end up in one text, in the order they are called.
            ServerStatsPrinter serverStatsPrinter = new ServerStatsPrinter(new Printer(stringBuilder));

            serverStatsPrinter.PrintProcessInfo();

            serverStatsPrinter.PrintGCUsage();

            serverStatsPrinter.PrintUserStats();

            serverStatsPrinter.PrintNumClientConnections();

            File.WriteAllText(serverProcessInformationFilePath, stringBuilder.ToString());
        }

        static void CopyConfigFiles(string folderPath)
        {
            string configFilePath = ServerConf.Get().ServerConfigFile;
            string networkConfFilePath = ServerConf.Get().NetworkConfigFile;
            string fsConfFilePath = ServerConf.Get().GetFsConfFilePath();

            CopyFile(configFilePath, folderPath);
            CopyFile(networkConfFilePath, folderPath);
            CopyFile(fsConfFilePath, folderPath);
        }

        static void CopyLogsFromLast24Hours(string folderPath)
        {
            List<string> logsFiles = GetLogsFromLast24Hours();

            foreach (string logFile in logsFiles)
            {
                CopyFile(logFile, folderPath);
            }
        }

        static List<string> GetLogsFromLast24Hours()
        {
            List<string> filePaths = new List<string>();

            // Collects matches across every file appender the logging system reports. Appenders in
            // the same folder whose names are prefixes of one another can yield the same path
            // twice.
            foreach (string fileAppender in LogManager.GetLogFileAppenders())
            {
                filePaths.AddRange(GetLogsFromLast24Hours(fileAppender));
            }

            return filePaths;
        }

        /// <summary>
        /// Matches files in the appender's folder whose names start with the appender's file name,
        /// so rolled files count too. For an appender at logs/server.log, both server.log and
        /// server.log.1 match if they were written between exactly one day ago and now. Files
        /// stamped in the future are left out.
        /// </summary>
        public static List<string> GetLogsFromLast24Hours(string fileAppender)
        {
            List<string> filePaths = new List<string>();

            string fileName = Path.GetFileName(fileAppender);
            string directoryName = Path.GetDirectoryName(fileAppender);

            DateTime yesterdayDate = DateTime.Now.AddDays(-1);
            DateTime currentDate = DateTime.Now;

            string[] filesPath = Directory.GetFiles(directoryName, fileName + "*");

            foreach (string filePath in filesPath)
            {
                FileInfo fileInfo = new FileInfo(filePath);

                if (fileInfo.LastWriteTime >= yesterdayDate && fileInfo.LastWriteTime <= currentDate)
                {
                    filePaths.Add(filePath);
                }
            }

            return filePaths;
        }

        /// <summary>
        /// Only the file name is kept, and File.Copy does not overwrite, so a second source with
        /// the same name throws and Create abandons the bundle.
        /// </summary>
        static void CopyFile(string filePath, string folderPath)
        {
            if (!File.Exists(filePath))
            {
                mLog.InfoFormat("File {0} doesn't exist.", filePath);
                return;
            }

            File.Copy(filePath, Path.Combine(folderPath, Path.GetFileName(filePath)));
        }

        static void DeleteDirectory(string path)
        {
            if (!Directory.Exists(path))
                return;

            try
            {
                Directory.Delete(path, true);
            }
            catch (Exception e)
            {
                mLog.WarnFormat("The temporary directory {0} couldn't be deleted. Error: {1}", path, e.Message);
            }
        }

        class Printer : IPrinter
        {
            public Printer(StringBuilder stringBuilder)
            {
                mStringBuilder = stringBuilder;
            }

            /// <summary>
            /// output is a composite format string such as "{0} ms", filled from args; each call
            /// ends its own line.
            /// </summary>
            public void Print(string output, params object[] args)
            {
                mStringBuilder.AppendFormat(output, args);
                mStringBuilder.AppendLine();
            }

            StringBuilder mStringBuilder;
        }

        static ILog mLog = LogManager.GetLogger("SupportInfoBundle");

        const string SERVER_INFORMATION_FILE_NAME = "serverinfo.txt";
        const string SERVER_PROCESS_INFO_FILE_NAME = "processinfo.txt";
    }
}
