/*
 * Maps a channel identifier to two files, "<id>.in.txt" and "<id>.out.txt", inside a plasticdshell
 * folder under the temp path, and checks, lists and deletes them. A channel counts as existing
 * while either file is present. Listing derives identifiers from the .in.txt names alone.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;

namespace Codice.CM.Server.Shell
{
    public class ShellChannelFile
    {
        private const string COMM_DIR = "plasticdshell";

        public static string In(string channelIdentifier)
        {
            var dir = Path.Combine(Path.GetTempPath(), COMM_DIR);
            return Path.Combine(dir, channelIdentifier + ".in.txt");
        }

        public static string Out(string channelIdentifier)
        {
            var dir = Path.Combine(Path.GetTempPath(), COMM_DIR);
            return Path.Combine(dir, channelIdentifier + ".out.txt");
        }

        public static bool Exists(string channelIdentifier)
        {
            return File.Exists(In(channelIdentifier))
                || File.Exists(Out(channelIdentifier));
        }

        public static void Delete(string channelIdentifier)
        {
            TryDeleteFile(In(channelIdentifier));
            TryDeleteFile(Out(channelIdentifier));
        }

        public static List<string> GetAllIdentifiers()
        {
            var comDir = Path.Combine(
                Path.GetTempPath(),
                COMM_DIR);

            // Directory.GetFiles throws if the plasticdshell folder does not exist.
            var files = Directory.GetFiles(comDir, "*.in.txt");

            var result = new List<string>();

            foreach (var file in files)
            {
                var fileName = Path.GetFileName(file);
                // Strips the 7-character ".in.txt" suffix, so "1234.in.txt" becomes "1234".
                result.Add(fileName.Substring(0, fileName.Length - 7));
            }

            return result;
        }

        /// <summary>
        /// Only IOException is logged and swallowed, so a locked .in file does not stop the .out
        /// file's deletion; other exceptions, such as access denial, propagate to the caller.
        /// </summary>
        static void TryDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (IOException ex)
            {
                mLog.InfoFormat("Unable to remove file '{0}': {1}", path, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Server.Shell");
    }
}
