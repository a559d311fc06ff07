using System;

using Codice.CM.Common;

namespace Codice.CM.Server
{
    /// <summary>
    /// Parses the return value of <see cref="RepId.ToString"/> back into a <see cref="RepId"/>.
    /// </summary>
    public static class RepIdFromString
    {
        /// <summary>
        /// Returns the <see cref="RepId"/> corresponding to the specified
        /// <see cref="RepId.ToString">string representation.</see>
        /// </summary>
        public static RepId Get(ReadOnlySpan<char> input)
        {
            // A bare number such as "12" is the single-id form, so it is tried before searching
            // for an underscore.
            if (uint.TryParse(input, out uint id))
                return new RepId(id);

            // Splits at the first underscore, so "12_3" gives id 12 and secondary 3.
            int underscoreIndex = input.IndexOf('_');

            if (underscoreIndex < 0)
                return RepId.Invalid;

            ReadOnlySpan<char> idSpan = input.Slice(0, underscoreIndex);

            if (!uint.TryParse(idSpan, out id))
                return RepId.Invalid;

            ReadOnlySpan<char> secondarySpan = input.Slice(underscoreIndex + 1);

            if (!uint.TryParse(secondarySpan, out uint secondaryId))
                return RepId.Invalid;

            return new RepId(id, secondaryId);
        }
    }
}
