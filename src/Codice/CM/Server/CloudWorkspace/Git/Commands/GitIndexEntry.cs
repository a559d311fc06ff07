/*
 * Holds one index entry as three strings, its mode, SHA and path, each stored as given.
 */
namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal readonly struct GitIndexEntry
    {
        internal readonly string Mode;
        internal readonly string Sha;
        internal readonly string Path;

        internal GitIndexEntry(string mode, string sha, string path)
        {
            Mode = mode;
            Sha = sha;
            Path = path;
        }
    }
}
