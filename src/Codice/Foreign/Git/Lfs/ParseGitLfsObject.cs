/*
 * Recognizes LFS pointer blobs and reads their oid and size. Blobs over 200 bytes are rejected
 * without reading. A blob counts as a pointer only when an "oid sha256:" value ended by a newline
 * and a numeric "size " value are both found; otherwise the result is null.
 */
using System;

using LibGit2Sharp;

using Codice.LogWrapper;

namespace Codice.Foreign.Git.Lfs
{
    internal static class ParseGitLfsObject
    {
        internal class Result
        {
            internal string Oid;
            internal long Size;
        }

        internal static Result Parse(Blob blob)
        {
            // Pointer files are small text, so larger blobs are skipped without decoding.
            if (blob.Size > 200)
                return null;

            string content = blob.ContentAsUtf8();

            var result = new Result();
            // Example: "...\noid sha256:abc\nsize 12\n" yields Oid "abc" and Size 12.
            result.Oid = GetFieldValue("oid sha256:", content, true);

            if (string.IsNullOrEmpty(result.Oid))
                return null;

            // The size may be the last line without a newline, unlike the oid.
            string rawSize = GetFieldValue("size ", content, false);

            if (!long.TryParse(rawSize, out result.Size))
            {
                mLog.WarnFormat(
                    "The blob {0} looks like lfs pointer, but it's not. Content:{1}{2}",
                    blob.Id, Environment.NewLine, content);
                return null;
            }

            return result;
        }

        static string GetFieldValue(string prefix, string content, bool needsEOL)
        {
            int startIndex = content.IndexOf(prefix);
            if (startIndex == -1)
                return null;

            startIndex += prefix.Length;
            // The value runs up to the next newline; when none follows, needsEOL decides between
            // null and the rest of the content.
            int endIndex = content.IndexOf('\n', startIndex);
            if (endIndex == -1)
            {
                if (needsEOL)
                    return null;

                return content.Substring(startIndex);
            }

            return content.Substring(startIndex, endIndex - startIndex);
        }

        static ILog mLog = LogManager.GetLogger("Git");
    }
}
