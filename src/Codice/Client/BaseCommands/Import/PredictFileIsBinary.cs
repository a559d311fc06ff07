/*
 * Predicts whether a file is binary from its name and extension through WellKnownFileTypes. A Text
 * or Binary result is final. For any other result, CheckWithPrediction inspects the content file
 * with FileTypePredictor, and it assumes binary when there is no content path. The name helpers
 * work around paths that contain invalid characters, where Path.GetFileName is not used.
 */
using Codice.CM.Common;
using System.IO;

namespace Codice.Client.BaseCommands.Import
{
    internal static class PredictFileIsBinary
    {
        internal static bool CheckFromExtension(string fullPath)
        {
            return WellKnownFileTypes.GetFileType(GetName(fullPath),
                GetExtension(fullPath)) != FileType.Text;
        }

        internal static bool CheckWithPrediction(string fullPath, string contentPath)
        {
            var predictedFileType = WellKnownFileTypes.GetFileType(
                GetName(fullPath), GetExtension(fullPath));

            if (predictedFileType == FileType.Text)
            {
                return false;
            }

            if (predictedFileType == FileType.Binary)
            {
                return true;
            }

            // A null or empty content path gives nothing to inspect, so undecided types default to
            // binary.
            if (string.IsNullOrEmpty(contentPath))
            {
                return true;
            }

            return FileTypePredictor.IsBinary(contentPath);
        }

        static string GetName(string path)
        {
            if (PathHasInvalidChars(path))
            {
                return GetNameFromInvalidPath(path);
            }
            return Path.GetFileName(path);
        }

        static bool PathHasInvalidChars(string path)
        {
            foreach (char c in Path.GetInvalidPathChars())
            {
                if (path.Contains(c.ToString()))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The substring begins at the separator itself, so "dir/a.txt" gives "/a.txt". A path with
        /// no separator is returned whole.
        /// </summary>
        static string GetNameFromInvalidPath(string path)
        {
            int lastSeparatorPos = GetLastSeparatorPosition(path);

            if (lastSeparatorPos == -1)
            {
                return path;
            }

            return path.Substring(lastSeparatorPos);
        }

        static int GetLastSeparatorPosition(string path)
        {
            // The separators are tried in a fixed order and the first one found wins. For "c:a/b",
            // the '/' at position 3 is used before the ':' is considered.
            int pos = path.LastIndexOf(Path.DirectorySeparatorChar);
            if (pos != -1)
            {
                return pos;
            }

            pos = path.LastIndexOf(Path.AltDirectorySeparatorChar);
            if (pos != -1)
            {
                return pos;
            }

            return path.LastIndexOf(Path.VolumeSeparatorChar);
        }

        static string GetExtension(string path)
        {
            // Takes the last dot in the whole path and includes the dot, so "file.tar.gz" gives
            // ".gz". Without a dot the result is empty.
            int pos = path.LastIndexOf(".");

            if (pos == -1)
            {
                return string.Empty;
            }

            return path.Substring(pos);
        }
    }
}
