/*
 * Parses a hexadecimal revision id, optionally followed by a dash and a decimal segment, and
 * reports failure through its return value.
 */
using System;
using System.Globalization;

namespace Codice.CM.PlasticCacheServer
{
    public static class RevIdAndSegmentFromString
    {
        public static bool TryGet(
            ReadOnlySpan<char> input,
            out uint revId,
            out long segment)
        {
            revId = 0;
            segment = 0;

            int dash = input.IndexOf('-');

            if (!uint.TryParse(
                    dash < 0 ? input : input.Slice(0, dash),
                    NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture,
                    out revId))
            {
                return false;
            }

            // With no dash the segment is -1. For example, "1a" gives revId 26 and segment -1,
            // while "1a-3" gives segment 3.
            if (dash < 0)
            {
                segment = -1;
                return true;
            }

            return long.TryParse(input[(1 + dash)..], out segment);
        }
    }
}
