/*
 * Immutable value holding one tree entry's mode, HexSha bytes and path, each set once by the
 * constructor.
 */
namespace Codice.CM.Server.CloudWorkspace.Git.Commands
{
    internal readonly struct GitTreeEntry
    {
        internal readonly int Mode;
        internal readonly byte[] HexSha;
        internal readonly string Path;

        internal GitTreeEntry(int mode, byte[] hexSha, string path)
        {
            Mode = mode;
            HexSha = hexSha;
            Path = path;
        }
    }
}
