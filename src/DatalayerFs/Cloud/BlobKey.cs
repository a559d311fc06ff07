/*
 * Extracts a revision id and segment number from the last path segment of a blob name shaped like
 * "<revId>_<segment>", returning false with both outputs zeroed when any part is missing or
 * unparseable.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RevIdSegment = System.UInt64;

namespace DatalayerFs.Cloud
{
    static class BlobKey
    {
        internal static bool TryParseRevIdFromFullName(ReadOnlySpan<char> fullName, out int revId, out ulong segment)
        {
            int last = fullName.LastIndexOf('/');
            // A name with no slash, or one ending in a slash, has no final segment to parse.
            if (last == -1 || last == fullName.Length - 1)
            {
                revId = 0;
                segment = 0;
                return false;
            }

            var revIdAsSpan = fullName.Slice(last + 1);

            int split = revIdAsSpan.IndexOf('_');

            if (split == -1)
            {
                revId = 0;
                segment = 0;
                return false;
            }

            var revIdSpan = revIdAsSpan.Slice(0, split);

            // Splitting at the first underscore means "7_3_1" fails, since "3_1" is not a valid
            // ulong.
            if (int.TryParse(revIdSpan, out revId) && ulong.TryParse(revIdAsSpan.Slice(split + 1), out segment))
            {
                return true;
            }
            else
            {
                revId = 0;
                segment = 0;
                return false;
            }
        }
    }
}
