/*
 * Returns silently if the changeset exists in the repository; otherwise throws CmException with
 * the given key, or CS_NOT_FOUND when that key is null or empty.
 */
using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    internal static class ExistingCsetChecker
    {
        internal static void CheckChangesetExists(
            uint orgId,
            RepId repId,
            long csetId,
            string notFoundErrorKey)
        {
            if (DataQueryFactory.Get().ChangesetExists(orgId, repId, csetId))
                return;

            if (string.IsNullOrEmpty(notFoundErrorKey))
                notFoundErrorKey = "CS_NOT_FOUND";

            throw new CmException(notFoundErrorKey, csetId);
        }
    }
}
