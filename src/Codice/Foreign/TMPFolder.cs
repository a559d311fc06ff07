/*
 * Deletes a folder tree depth first. Each file's attributes are reset to normal so read-only files
 * can be removed, subfolders are deleted recursively, and then the folder itself is removed. A
 * missing folder is a no-op. Any exception is swallowed, so a failure silently leaves part of the
 * tree behind.
 */
using System.IO;

namespace Codice.Foreign
{
    public class TmpFolder
    {
        public static void DeleteFolder(string tmpFolderPath)
        {
            try
            {
                if (!Directory.Exists(tmpFolderPath))
                    return;

                string[] files = Directory.GetFiles(tmpFolderPath);

                foreach (string file in files)
                {
                    string pathFile = Path.Combine(tmpFolderPath, file);
                    File.SetAttributes(pathFile, FileAttributes.Normal);
                    File.Delete(pathFile);
                }

                // remove subfolders
                files = Directory.GetDirectories(tmpFolderPath);

                foreach (string folder in files)
                {
                    string subfolder = Path.Combine(tmpFolderPath, folder);
                    DeleteFolder(subfolder);
                }

                Directory.Delete(tmpFolderPath);
            }
            catch
            {
                // we don't care if we can't delete the temp folder
            }
        }
    }
}
