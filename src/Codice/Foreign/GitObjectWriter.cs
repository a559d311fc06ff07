/*
 * Shared helpers for writing Git objects. The "type length\0" header and the content both go
 * through WriteData, which feeds the SHA-1 provider before writing, so the id covers the header
 * plus the uncompressed content. TryGetFinalOutputPath maps an id onto the objects/xx/rest folder
 * layout.
 */
using System.IO;
using System.Text;
using System.Security.Cryptography;

using LibGit2Sharp;

namespace Codice.Foreign
{
    public static class GitObjectWriter
    {
        public static bool TryGetFinalOutputPath(string sha, string objectsFolder, out string path)
        {
            // The first two hex characters name the fan-out folder and the rest name the file, so
            // "abcdef..." goes to "ab/cdef...".
            string folder = Path.Combine(objectsFolder, sha.Substring(0, 2));

            bool bFolderAlreadyExisted = true;
            if (!Directory.Exists(folder))
            {
                bFolderAlreadyExisted = false;
                Directory.CreateDirectory(folder);
            }

            path = Path.Combine(folder, sha.Substring(2));
            // Returns false only when both the folder and the file already exist. A folder created
            // just now cannot hold the file, so the file check is skipped for it.
            return !bFolderAlreadyExisted || !File.Exists(path);
        }

        public static void WriteHeader(GitObjectType type, long length, Stream stream)
        {
            WriteHeader(type, length, stream, null);
        }

        internal static void WriteHeader(
            GitObjectType type,
            long length,
            Stream stream,
            SHA1CryptoServiceProvider shaProvider)
        {
            byte[] header = GetHeader(type, length);
            WriteData(header, header.Length, stream, shaProvider);
        }

        internal static void WriteData(
            byte[] buffer,
            int length,
            Stream stream,
            SHA1CryptoServiceProvider shaProvider)
        {
            // Hashing happens on the bytes as given, before the write; the stream may compress
            // them afterwards.
            if (shaProvider != null)
                shaProvider.TransformBlock(buffer, 0, length, buffer, 0);

            stream.Write(buffer, 0, length);
        }

        static byte[] GetHeader(GitObjectType type, long length)
        {
            string stringType = GetStringType(type);
            // Example: a 10-byte blob gets the header "blob 10\0". The length counts bytes.
            string header = string.Format("{0} {1}\0", stringType, length);

            return Encoding.ASCII.GetBytes(header);
        }

        static string GetStringType(GitObjectType type)
        {
            switch (type)
            {
                case GitObjectType.Blob:
                    return "blob";
                case GitObjectType.Tree:
                    return "tree";
                case GitObjectType.Commit:
                    return "commit";
                case GitObjectType.Tag:
                    return "tag";
            }

            throw new ForeignSCMLocalizableException("BisyncTypeWithoutBuilder", type.ToString());
        }
    }
}
