/*
 * Validates item paths for write operations and tests whether a destination path lies under a
 * source path. TryValidateWriteTarget roots a relative path with '/', then rejects the bare root,
 * control characters, a leading ".git" segment, empty segments and "." or ".." segments.
 * ValidateSegmentSize checks segmented uploads against a fixed 4 MB segment size that only the
 * last segment may fall below.
 */
using System;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Mvc;
using Codice.Utils;

namespace WebAdmin
{
    internal static class ValidateItemPath
    {
        public static bool TryValidateWriteTarget(
            string path,
            [NotNullWhen(true)] out string normalizedPath,
            [NotNullWhen(false)] out string errorMessage)
        {
            normalizedPath = null;
            errorMessage = null;

            if (string.IsNullOrEmpty(path))
            {
                errorMessage = "Item's path must be specified";
                return false;
            }

            // check paths that are relative to root
            // ie.: "/path/as/it/is" or "path/as/it/is" => "/path/as/it/is"

            bool bMissingDirectorySeparator = path[0] != DIR_SEP;
            // "a/b" becomes "/a/b"; a path that already starts with '/' is kept as is.
            string normalizedPathWithoutSpec = bMissingDirectorySeparator ? DIR_SEP + path : path;

            // Only the bare root is rejected here; the empty string was already refused, and "a"
            // has become "/a".
            if (normalizedPathWithoutSpec.Equals(SPEC_DIR))
            {
                errorMessage = $"Special path '{SPEC_DIR}' cannot be used as an item path";
                return false;
            }

            if (normalizedPathWithoutSpec.Any(char.IsControl))
            {
                errorMessage = "Path cannot contain control characters";
                return false;
            }

            // Skipping the leading '/' keeps Split from producing an empty first segment.
            ReadOnlySpan<char> remainderChars = normalizedPathWithoutSpec.AsSpan(1);

            if (remainderChars.StartsWith(GIT_DIR_SEGMENT, StringComparison.OrdinalIgnoreCase))
            {
                // ".git" and ".git/x" are rejected, in any case such as ".GIT", but ".gitignore"
                // passes because the next character is not '/'; this test looks only at the first
                // segment.
                if (remainderChars.Length == GIT_DIR_SEGMENT.Length ||
                    remainderChars[GIT_DIR_SEGMENT.Length] == DIR_SEP)
                {
                    errorMessage = $"Path '{path}' cannot start with '{GIT_DIR_SEGMENT}'";
                    return false;
                }
            }

            // A trailing or doubled separator, as in "/a/" or "/a//b", produces an empty segment
            // and is rejected.
            foreach (Range segmentIndexes in remainderChars.Split(DIR_SEP))
            {
                ReadOnlySpan<char> segment = remainderChars[segmentIndexes];
                if (segment.Length == 0)
                {
                    errorMessage = $"Path '{path}' cannot contain empty segments";
                    return false;
                }

                // Ordinal whole-segment match: "." and ".." fail, while "...", ".a" or "a.." are
                // allowed.
                if (segment.SequenceEqual(CURRENT_DIR_SEGMENT) ||
                    segment.SequenceEqual(PARENT_DIR_SEGMENT))
                {
                    errorMessage = $"Path '{path}' cannot contain '{CURRENT_DIR_SEGMENT}' nor '{PARENT_DIR_SEGMENT}' segments";
                    return false;
                }
            }

            // Returned only after every check passes, always with a leading '/'.
            normalizedPath = normalizedPathWithoutSpec;
            return true;
        }

        public static bool IsDestinationInsideSource(string srcPath, string dstPath, bool bIgnoreCase)
        {
            var cmp = bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            // srcPath = "/dir" or "/"
            // dstPath = "/dir/newLocation" or "/newLocation"
            string srcPrefix = $"{srcPath}{DIR_SEP}";

            return dstPath.StartsWith(srcPrefix, cmp);
        }

        const char DIR_SEP = '/';
        const string SPEC_DIR = "/";
        const string CURRENT_DIR_SEGMENT = ".";
        const string PARENT_DIR_SEGMENT = "..";
        const string GIT_DIR_SEGMENT = ".git";
    }

    internal static class ValidateSegmentSize
    {
        public static bool TryValidateSegmentSize(
            long contentLength,
            ulong? segment,
            bool? isLastSegment,
            out IActionResult validationError)
        {
            validationError = null;

            // Checks apply only when a segment number is given; an upload without one passes
            // whatever its size.
            if (segment != null && contentLength > SEGMENT_MAX_SIZE_BYTES)
            {
                validationError = BuildProblemResult.FromBadRequestMessage(
                    $"The uploaded data ({contentLength / BYTES_IN_MB:F2}MB) for the segment " +
                    $"is bigger than the segment max allowed size (4MB).");
                return false;
            }

            // Exactly 4,194,304 bytes passes for any segment; a smaller one needs isLastSegment
            // true, and null counts as not true.
            if (segment != null && contentLength < SEGMENT_MAX_SIZE_BYTES)
            {
                if (isLastSegment is not true)
                {
                    validationError = BuildProblemResult.FromBadRequestMessage(
                        $"The uploaded data ({contentLength / BYTES_IN_MB:F2}MB) for the segment " +
                        "is smaller than 4MB. This is only allowed for the last segment " +
                        "(use query parameter 'isLastSegment=true')");
                    return false;
                }
            }

            return true;
        }

        const long SEGMENT_MAX_SIZE_BYTES = 4 * 1024 * 1024;
        const double BYTES_IN_MB = 1024.0 * 1024.0;
    }
}
