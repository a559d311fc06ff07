using System;
using System.IO;

namespace Codice.Utils
{
    /// <summary>
    /// The folder for temporary files: the one set from the server settings, or the system's
    /// when none is set. GetTempPath always ends with a directory separator, so a file name can
    /// be appended to it directly.
    /// </summary>
    public static class TempPath
    {
        public static void SetTempPathSetting(string path)
        {
            mTempPathSetting = string.IsNullOrEmpty(path) ? null : path;
        }

        public static string GetTempPath()
        {
            string setting = mTempPathSetting;

            if (setting == null)
                return Path.GetTempPath();

            if (!Directory.Exists(setting))
                Directory.CreateDirectory(setting);

            if (setting.EndsWith(Path.DirectorySeparatorChar) ||
                setting.EndsWith(Path.AltDirectorySeparatorChar))
                return setting;

            return setting + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// A new unique path in the temp folder; the file is not created.
        /// </summary>
        public static string GetTempFilePath()
        {
            return GetTempFilePathWithExtension(TMP_EXTENSION);
        }

        /// <summary>
        /// A new unique path in the temp folder ending in the given extension (with or without
        /// its dot; an empty extension gives a name with none). The file is not created.
        /// </summary>
        public static string GetTempFilePathWithExtension(string extension)
        {
            string name = Guid.NewGuid().ToString("N");

            if (!string.IsNullOrEmpty(extension))
                name += extension[0] == '.' ? extension : "." + extension;

            return Path.Combine(GetTempPath(), name);
        }

        const string TMP_EXTENSION = ".tmp";

        static volatile string mTempPathSetting;
    }
}
