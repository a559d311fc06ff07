/*
 * Returns the differences between a base changeset, given by number, and a head changeset that is
 * first looked up by number. The diff is run over the whole tree from the root path "/" with no
 * diff modifiers.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Data;
using Codice.CM.Server.Diff;

namespace Codice.CM.Server.CloudWorkspace
{
    internal static class GetWorkspaceDiffs
    {
        internal static List<Difference> Get(
            uint orgId, Common.RepId repId, long baseCsetId, long headCsetId,
            Common.SEID user, string clientMachine)
        {
            ChangesetInfo headCset = DataQueryFactory.Get().FindChangesetByNumber(
                orgId, repId, headCsetId, Guid.Empty);

            var diffData = DiffOperation.Diff(
                orgId, repId, baseCsetId, headCset,
                null, null, "/",
                DiffModifiers.None, null, null, Guid.Empty, user, clientMachine);

            return diffData.DiffResult.Diffs;
        }
    }
}
