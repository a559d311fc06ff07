/*
 * Builds and parses repository folder names made of "rep_" followed by the repository id's string
 * form.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Server;

namespace DatalayerFs.Cloud
{
    internal static class RepositoryFolder
    {
        internal static string Get(RepId repId)
        {
            return REP_PREFIX + repId.ToString();
        }

        internal static bool TryParse(ReadOnlySpan<char> name, out RepId repId)
        {
            // Requiring more characters than the prefix rejects a bare "rep_" and keeps the four
            // index checks below within bounds.
            if (name.Length <= REP_PREFIX.Length)
            {
                repId = RepId.Invalid;
                return false;
            }

            if (name[0] != 'r' || name[1] != 'e' || name[2] != 'p' || name[3] != '_')
            {
                repId = RepId.Invalid;
                return false;
            }

            repId = RepIdFromString.Get(name.Slice(REP_PREFIX.Length));
            // The parse fails when the converted id equals RepId.Invalid.
            return !repId.Equals(RepId.Invalid);
        }

        const string REP_PREFIX = "rep_";
    }
}
