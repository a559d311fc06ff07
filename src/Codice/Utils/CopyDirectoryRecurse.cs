using System.IO;
using System.Threading;

namespace Codice.Utils
{
    /// <summary>
    /// Copies the whole content of a directory (files and subdirectories) into another one,
    /// creating the subdirectories as it goes and replacing the files already there (a re-sync
    /// copies an organization over its earlier copy). The destination directory itself must exist.
    /// </summary>
    public static class CopyDirectoryRecurse
    {
        public static void Copy(
            string sourcePath,
            string destinationPath,
            CancellationToken cancellationToken = default)
        {
            foreach (string file in Directory.GetFiles(sourcePath))
            {
                cancellationToken.ThrowIfCancellationRequested();

                File.Copy(file, Path.Combine(destinationPath, Path.GetFileName(file)), true);
            }

            foreach (string directory in Directory.GetDirectories(sourcePath))
            {
                cancellationToken.ThrowIfCancellationRequested();

                string destinationDirectory =
                    Path.Combine(destinationPath, Path.GetFileName(directory));

                Directory.CreateDirectory(destinationDirectory);
                Copy(directory, destinationDirectory, cancellationToken);
            }
        }
    }
}
