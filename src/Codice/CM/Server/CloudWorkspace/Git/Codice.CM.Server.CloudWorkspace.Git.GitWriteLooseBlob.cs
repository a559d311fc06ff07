using System;
using System.IO;
using System.IO.Compression;
using System.Text;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    /// <summary>
    /// Utilities for writing Git loose objects (zlib-deflated, stored under
    /// .git/objects/XX/YYY) to a repository without running <c>git</c>.
    /// </summary>
    internal static class GitWriteLooseBlob
    {
        /// <summary>
        /// hexSha names the file and is not checked against the content. contentSize must equal the
        /// bytes DataFromDB writes, because the header declares it.
        /// </summary>
        internal static void Write(
            string repoPath,
            string hexSha,
            long contentSize,
            uint orgId,
            RepId repId,
            long revisionId,
            SEID user)
        {
            WriteObject(repoPath, hexSha, zlib =>
            {
                GitBlobHeader.WriteGitBlobHeader(zlib, contentSize);
                DataFromDB.WriteToStream(orgId, repId, revisionId, zlib, user);
            });
        }

        /// <summary>
        /// Writes the Git LFS pointer blob for an LFS-backed file, built from
        /// the given SHA-256 and size, and returns its hex-encoded blob SHA.
        /// </summary>
        internal static string WriteLfsPointer(
            string repoPath,
            string hexSha256,
            long revSize)
        {
            byte[] lfsPointer = BuildLfsPointerContent(hexSha256, revSize);
            // The id is computed over the header and the pointer text. Lowercase hex matches the
            // object path names.
            string blobHexSha = Convert.ToHexString(CryptoServices.ComputeHash(
                HashAlgorithmType.GitSha1Oid,
                lfsPointer)).ToLowerInvariant();

            WriteObject(repoPath, blobHexSha, zlib =>
            {
                GitBlobHeader.WriteGitBlobHeader(zlib, lfsPointer.Length);
                zlib.Write(lfsPointer);
            });

            return blobHexSha;
        }

        static byte[] BuildLfsPointerContent(string hexSha256, long revSize)
        {
            // The text must be byte-exact, with LF endings, because its hash becomes the blob id.
            string content = "version https://git-lfs.github.com/spec/v1\n" +
                "oid sha256:" + hexSha256 + "\n" +
                "size " + revSize + "\n";
            return Encoding.UTF8.GetBytes(content);
        }

        static void WriteObject(
            string repoPath,
            string hexSha,
            Action<Stream> writeContent)
        {
            // An id "ab12…" is stored as objects/ab/12….
            string parentPath = Path.Join(repoPath, ".git", "objects", hexSha.Substring(0, 2));
            string fullPath = Path.Join(parentPath, hexSha.Substring(2));

            // Write to a unique temporary file and move it into place, so
            // concurrent writers of the same object cannot truncate or
            // interleave one another's compressed output.
            if (File.Exists(fullPath))
                return;

            Directory.CreateDirectory(parentPath);
            string tmpFile = Path.Join(
                parentPath, "tmp_obj_" + Guid.NewGuid().ToString("N"));
            try
            {
                using (FileStream outputStream = new FileStream(
                    tmpFile, FileMode.Create, FileAccess.Write, FileShare.None))
                using (ZLibStream compressionStream = new ZLibStream(
                    outputStream, CompressionLevel.Fastest))
                {
                    writeContent(compressionStream);
                }
                // Overwriting is allowed because any writer of the same id writes identical
                // content.
                File.Move(tmpFile, fullPath, true);
            }
            catch
            {
                // The temporary file is removed on failure, so no partial object is left behind.
                TryDeleteFile(tmpFile);
                throw;
            }
        }

        static void TryDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }
    }
}
