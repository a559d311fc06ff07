/*
 * Re-encodes a file in place between ASCII and headerless UTF-16. The ASCII-to-Unicode direction
 * also reports the file's new size in bytes.
 */
using System.IO;
using System.Text;

namespace Codice.Client.BaseCommands.Sync
{
    static internal class SymlinkConverter
    {
        internal static void ConvertEncodingFromAsciiToUnicode(string path, out long newSize)
        {
            ConvertEncoding(path, Encoding.ASCII, UnicodeEncoding, out newSize);
        }

        internal static void ConvertEncodingFromUnicodeToAscii(string path)
        {
            long _;
            ConvertEncoding(path, Encoding.Unicode, Encoding.ASCII, out _);
        }

        static void ConvertEncoding(string path, Encoding srcEncoding, Encoding dstEncoding, out long newSize)
        {
            // The whole file is read into memory and then written back. Reading as ASCII turns any
            // byte above 127 into '?'.
            File.WriteAllText(path, File.ReadAllText(path, srcEncoding), dstEncoding);

            FileInfo fi = new FileInfo(path);
            // Every ASCII character becomes two bytes, so a 10-byte file comes out at 20 bytes.
            newSize = fi.Length;
        }

        /// <summary>
        /// Little-endian and without a byte order mark, so the output holds only the encoded
        /// characters.
        /// </summary>
        static UnicodeEncoding UnicodeEncoding = new UnicodeEncoding(false, false);
    }
}
