/*
 * Builds, without throwing it, the CmMergeNeededException for a loaded changeset and a head
 * changeset, after logging the pair at info level. Both changesets are looked up by number. When
 * both exist, each is shown as its branch name, "#" and its number; otherwise each is shown as its
 * bare number.
 */
using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server.Checkin
{
    internal static class MergeNeededExceptionBuilder
    {
        internal static CmMergeNeededException BuildMergeNeededException(
            uint orgId,
            RepId repId,
            long loadedCset,
            long headCset,
            System.Guid trId)
        {
            string logMsg = string.Format("A merge is needed from cset {0} to cset {1} in order to checkin",
                loadedCset, headCset);

            ItemHandler.log.InfoFormat(logMsg);

            ChangesetInfo derivedCSetInfo = GetChangesetInfo(orgId, repId, headCset, trId);
            ChangesetInfo currentBaseCSetInfo = GetChangesetInfo(orgId, repId, loadedCset, trId);

            // If either lookup fails, both parts fall back to plain numbers: head 15 and loaded 12
            // give "15" and "12". The head always comes first in the exception.
            if (derivedCSetInfo == null || currentBaseCSetInfo == null)
            {
                return new CmMergeNeededException(
                    headCset.ToString(), loadedCset.ToString());
            }
            else
            {
                string fmtDiverged = ResolveBranchName.GetBranchName(
                    orgId, repId, derivedCSetInfo.BranchId) + "#" + headCset.ToString();
                string fmtBaseInMerge = ResolveBranchName.GetBranchName(
                    orgId, repId, currentBaseCSetInfo.BranchId) + "#" + loadedCset.ToString();

                return new CmMergeNeededException(fmtDiverged, fmtBaseInMerge);
            }
        }

        static ChangesetInfo GetChangesetInfo(
            uint orgId, RepId repId, long csNumber, System.Guid trId)
        {
            return DataQueryFactory.Get().FindChangesetByNumber(
                orgId, repId, csNumber, trId);
        }

    }
}
