using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync
{
    /// <summary>
    /// Hands out temporary file paths and deletes every file it handed out when asked to. Safe to
    /// use from several threads.
    /// </summary>
    public class TmpFiles
    {
        public string GetTmpFile()
        {
            string result = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            lock (mFiles)
                mFiles.Add(result);

            return result;
        }

        /// <summary>
        /// A file that cannot be deleted is logged and left behind.
        /// </summary>
        public void RemoveTmpFiles()
        {
            List<string> files;

            lock (mFiles)
            {
                files = new List<string>(mFiles);
                mFiles.Clear();
            }

            foreach (string file in files)
            {
                try
                {
                    if (File.Exists(file))
                        File.Delete(file);
                }
                catch (IOException ex)
                {
                    mLog.WarnFormat("Cannot delete temporary file '{0}': {1}", file, ex.Message);
                }
            }
        }

        readonly List<string> mFiles = new List<string>();

        static readonly ILog mLog = LogManager.GetLogger("Sync");
    }
}
