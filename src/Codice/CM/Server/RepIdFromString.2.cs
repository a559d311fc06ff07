/*
 * Parses text into a RepId, accepting either a bare unsigned number or two unsigned numbers joined
 * by an underscore, and returning RepId.Invalid otherwise.
 */
using System;
using Codice.CM.Common;

namespace Codice.CM.Server
{
    public static class RepIdFromString
    {
        public static RepId Get(ReadOnlySpan<char> input)
        {
            if (uint.TryParse(input, out uint repid))
            {
                return new RepId(repid);
            }

            // Only the first underscore splits, so "5_7" gives repid 5 and orig_id 7, while
            // "5_7_9" fails on its second part.
            int separatorPosition = input.IndexOf('_');
            if (separatorPosition < 0)
            {
                return RepId.Invalid;
            }

            ReadOnlySpan<char> first_part = input.Slice(0, separatorPosition);
            if (!uint.TryParse(first_part, out repid))
            {
                return RepId.Invalid;
            }

            int second_position = separatorPosition + 1;
            ReadOnlySpan<char> second_part = input.Slice(second_position, input.Length - second_position);
            if (!uint.TryParse(second_part, out uint orig_id))
            {
                return RepId.Invalid;
            }

            return new RepId(repid, orig_id);
        }
    }
}
