using System.IO;

namespace Codice.CM.Server
{
    public static class EnsureDirectoryExists
    {
        /// <summary>
        /// Creates the path and any parents when missing; a creation race is tolerated, other
        /// failures are rethrown.
        /// </summary>
        public static void Create(string path)
        {
            if (Directory.Exists(path))
                return;

            // NOTE: in an MT environment this can fail because
            // another instance already created the folder!
            try
            {
                Directory.CreateDirectory(path);
            }
            catch
            {
                // ignore this exception ONLY if the other
                // process really created the directory
                if (!Directory.Exists(path))
                    throw;
            }
        }
    }
}
