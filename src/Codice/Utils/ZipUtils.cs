using System.IO;
using System.IO.Compression;

namespace Codice.Utils
{
    public static class ZipUtils
    {
        /// <summary>
        /// Zips the contents of a folder, its subfolders included, into zipFile. An existing
        /// zipFile is replaced.
        /// </summary>
        public static void Zip(string zipFile, string folder)
        {
            if (File.Exists(zipFile))
                File.Delete(zipFile);

            ZipFile.CreateFromDirectory(folder, zipFile, CompressionLevel.Optimal, false);
        }
    }
}
