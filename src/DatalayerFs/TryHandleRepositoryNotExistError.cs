/*
 * Turns a missing-file or missing-directory error under a rep_ directory into a REP_DOESNT_EXIST
 * CmException carrying the parsed RepId, but only when that repository directory itself is gone.
 * In every other case it returns false with a null error.
 */
using System;
using System.IO;

using Codice.CM.Common;

namespace DatalayerFs
{
    internal static class TryHandleRepositoryNotExistError
    {
        internal static bool TryHandle(
            string filePath, Exception ex, out CmException repNotExistError)
        {
            repNotExistError = null;

            if (!(ex is FileNotFoundException) &&
                !(ex is DirectoryNotFoundException))
            {
                return false;
            }

            int repIdStart = filePath.IndexOf(Path.DirectorySeparatorChar + "rep_");
            if (repIdStart < 0)
                return false;

            // Skips the separator so the slice starts at "rep_". For example, "/d/rep_5/f" passes
            // "rep_5" to RepIdParser, and the directory checked below is "/d/rep_5".
            repIdStart++;
            int repIdEnd = filePath.IndexOf(Path.DirectorySeparatorChar, repIdStart);

            if (repIdEnd < 0)
                return false;

            RepId repId;
            if (!RepIdParser.TryParse(
                filePath.Substring(repIdStart, repIdEnd - repIdStart).AsSpan(), out repId))
            {
                return false;
            }

            if (Directory.Exists(filePath.Substring(0, repIdEnd)))
                return false;

            repNotExistError = new CmException(ex, "REP_DOESNT_EXIST", repId);
            return true;
        }
    }
}
