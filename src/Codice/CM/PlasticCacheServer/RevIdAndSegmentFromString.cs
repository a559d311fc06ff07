/*
 * Parses a revision id in hex and an optional decimal segment after the first dash, e.g. "1a-3"
 * gives 26 and 3 and "ff" gives 255 with segment -1; an empty or invalid part returns false.
 */
using System;
using System.Globalization;

using Codice.CM.Common;

namespace Codice.CM.PlasticCacheServer
{
    public static class RevIdAndSegmentFromString
    {
        public static bool TryGet(ReadOnlySpan<char> input, out uint revId, out long segment)
        {
            revId = 0;
            segment = 0;

            int dashIndex = input.IndexOf('-');
            ReadOnlySpan<char> revIdRaw = dashIndex < 0 ? input : input.Slice(0, dashIndex);

            if (!uint.TryParse(revIdRaw, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out revId))
            {
                return false;
            }

            if (dashIndex < 0) //no segment is specified, so use -1 to indicate the full data
            {
                segment = -1;
                return true;
            }

            return long.TryParse(input.Slice(dashIndex + 1), out segment);
        }
    }
}
