/*
 * Creates the file streams and text readers and writers the storage classes use, with consistent
 * modes and sharing. Readers open existing files and let other handles keep writing to them or
 * delete them, while writers take write access and still allow readers. FileMode.Append creates a
 * missing file and writes at its end, whereas FileMode.Create truncates.
 */
using System.IO;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    internal static class StreamBuilder
    {
        internal static StreamReader BuildStreamReader(string path)
        {
            return new StreamReader(BuildReadFileStream(path));
        }

        internal static StreamWriter BuildAppendedStreamWriter(string path)
        {
            return new StreamWriter(BuildWritingFileStream(path, FileMode.Append));
        }

        internal static StreamWriter BuildOverwrittenStreamWriter(string path)
        {
            return new StreamWriter(BuildWritingFileStream(path, FileMode.Create));
        }

        internal static FileStream BuildReadFileStream(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
        }

        internal static FileStream BuildWritingFileStream(string path, FileMode mode)
        {
            return new FileStream(path, mode, FileAccess.Write, FileShare.Read);
        }
    }
}
