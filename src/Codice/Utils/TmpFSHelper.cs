using System;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;

namespace Codice.Utils
{
    /// <summary>
    /// Removes temporary files. A file that is already gone, or that cannot be removed, is only
    /// logged: cleaning up never fails the operation it follows.
    /// </summary>
    public static class TmpFSHelper
    {
        public static void DeleteTmpFile(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;

            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Cannot delete the temporary file {0}: {1}", path, ex.Message);
            }
        }

        public static void DeleteTmpFiles(IEnumerable<string> paths)
        {
            if (paths == null)
                return;

            foreach (string path in paths)
                DeleteTmpFile(path);
        }

        static readonly ILog mLog = LogManager.GetLogger("TmpFSHelper");
    }
}
