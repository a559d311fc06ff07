/*
 * Turns repository directory names such as "rep_12" or "rep_12_3" into RepId values.
 * GetRepIdFromDirName checks the prefix without regard to case, strips it and passes the rest to
 * TryParse, throwing on any failure. TryParse instead returns false with RepId.Invalid.
 */
using System;
using Codice.CM.Common;

namespace DatalayerFs
{
    public static class RepIdParser
    {
        public static RepId GetRepIdFromDirName(string repDirName)
        {
            if (!repDirName.ToLower().StartsWith(REP_STORAGE_NAME))
                throw new Exception(string.Format(
                    "Invalid directory name: '{0}'. It must start with '{1}'",
                        repDirName, REP_STORAGE_NAME));

            // The slice uses the prefix length, so the check above must pass first; "rep_12_3"
            // leaves "12_3".
            ReadOnlySpan<char> strippedRepName = repDirName.AsSpan().Slice(REP_STORAGE_NAME.Length);

            if (!TryParse(strippedRepName, out RepId result))
                throw new Exception(string.Format("Invalid repId specification: '{0}'.",
                    repDirName));

            return result;
        }

        public static bool TryParse(ReadOnlySpan<char> repIdStr, out RepId repId)
        {
            int sepIndex = repIdStr.IndexOf('_');

            // With no underscore the whole text must parse as a uint, so "7" gives RepId(7) and
            // empty text fails.
            if (sepIndex == -1)
            {
                if (!uint.TryParse(repIdStr, out uint newIdUint))
                {
                    repId = RepId.Invalid;
                    return false;
                }

                repId = new RepId(newIdUint);
                return true;
            }

            // The split is at the first underscore only, so "1_2_3" leaves "2_3" as the second
            // part, which then fails to parse.
            ReadOnlySpan<char> idPart = repIdStr.Slice(0, sepIndex);
            ReadOnlySpan<char> descriptorIdPart = repIdStr.Slice(sepIndex + 1);

            // This rejects a trailing underscore as in "12_". An empty first part, as in "_3",
            // fails in uint.TryParse below.
            if (descriptorIdPart.Length == 0)
            {
                repId = RepId.Invalid;
                return false;
            }

            if (!uint.TryParse(idPart, out uint newId) ||
                !uint.TryParse(descriptorIdPart, out uint newDescId))
            {
                repId = RepId.Invalid;
                return false;
            }

            repId = new RepId(newId, newDescId);
            return true;
        }

        const string REP_STORAGE_NAME = "rep_";
    }
}
