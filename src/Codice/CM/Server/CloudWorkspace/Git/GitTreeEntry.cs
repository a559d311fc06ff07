/*
 * Immutable value for one tree entry, holding its numeric mode, its object id as hex text bytes,
 * and its path.
 */
namespace Codice.CM.Server.CloudWorkspace.Git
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
