/*
 * Writes git loose objects directly into a repository's .git/objects store. An object is either a
 * blob whose content is streamed from the database for a revision, or an LFS pointer blob built
 * from a SHA-256 and a size. Both paths give WriteObject a callback that writes the blob header
 * and body into a zlib stream over a temp file, which is then moved into place. An object file
 * that already exists short-circuits the write.
 */
using System;
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Server.CloudWorkspace.Git.Commands;
using Codice.Utils;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    internal static class GitWriteLooseBlob
    {
        /// <summary>
        /// Precondition: contentSize must equal the bytes DataFromDB writes, and hexSha must be the
        /// git id of that blob, because the file is stored under hexSha without recomputing it.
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

        // Writes an LFS pointer blob instead of the content itself and returns its sha.
        internal static string WriteLfsPointer(
            string repoPath,
            string hexSha256,
            long revSize)
        {
            byte[] lfsPointer = BuildLfsPointerContent(hexSha256, revSize);

            // Lowercased because WriteObject splits this string directly into the directory and
            // file names of the object path.
            string hexSha1 = Convert.ToHexString(
                CryptoServices.ComputeHash(
                    HashAlgorithmType.GitSha1Oid, lfsPointer))
                .ToLowerInvariant();

            WriteObject(repoPath, hexSha1, zlib =>
            {
                GitBlobHeader.WriteGitBlobHeader(zlib, lfsPointer.Length);
                zlib.Write(lfsPointer);
            });

            return hexSha1;
        }

        private static byte[] BuildLfsPointerContent(
            string hexSha256,
            long revSize)
        {
            string text = $"version {LFS_POINTER_VERSION}\n" +
                $"oid sha256:{hexSha256}\n" +
                $"size {revSize}\n";
            return Encoding.UTF8.GetBytes(text);
        }

        // objects/<sha[0:2]>/<sha[2:]> layout with zlib-wrapped contents.
        private static void WriteObject(
            string repoPath,
            string hexSha,
            Action<Stream> writeContent)
        {
            string dir = Path.Join(
                repoPath, ".git", "objects", hexSha[0..2]);
            string filePath = Path.Join(dir, hexSha[2..]);

            // Objects are content-addressed, so an existing file is taken to hold this content
            // already and nothing is written.
            if (File.Exists(filePath))
                return;

            Directory.CreateDirectory(dir);
            // A unique temp name in the target directory keeps concurrent writers apart, and other
            // processes never see a half-written object. Keeping it in the same directory means
            // the move stays on one volume.
            string tmp = Path.Join(dir, "tmp_obj_" + Guid.NewGuid().ToString("N"));
            try
            {
                using (FileStream fs = new(
                    tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (ZLibStream zlib = new(fs, CompressionLevel.Fastest))
                {
                    writeContent(zlib);
                }

                // Overwrite semantics make the rename race benign: last writer wins, content is content-addressed.
                File.Move(tmp, filePath, overwrite: true);
            }
            catch
            {
                TryDeleteFile(tmp);
                throw;
            }
        }

        private static void TryDeleteFile(string path)
        {
            try { File.Delete(path); } catch { }
        }

        // Spec-defined LFS pointer version.
        private const string LFS_POINTER_VERSION = "https://git-lfs.github.com/spec/v1";
    }
}
