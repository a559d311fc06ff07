/*
 * Rewrites the 8-byte length field that sits right after the 2-byte version in a datalayer file's
 * header. A length of -1 means the file's actual size is used instead.
 */
using System;
using System.IO;

using Codice.CM.Common.Serialization;

namespace Codice.CM.Loader.JetTool
{
    static class FileLength
    {
        internal static void Set(string path, long length)
        {
            if(length == -1)
            {
                // For example, a file of 1000 bytes gets 1000 written as its length.
                length = new FileInfo(path).Length;
                Console.WriteLine("No length was set. Using the file '{0}' size {1}.", path, length);
            }

            // FileShare.None requests exclusive access, so opening fails while another process
            // holds the file.
            PlasticBinaryWriter writer = new PlasticBinaryWriter(
                new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None));

            try
            {
                // Offset 2 skips the Int16 version at the start of the header.
                writer.Seek(2, SeekOrigin.Begin);
                writer.WriteInt64(length);
            }
            finally
            {
                writer.CloseFile();
            }

            Console.WriteLine("New file '{0}' length: {1}", path, length);
        }
    }
}
