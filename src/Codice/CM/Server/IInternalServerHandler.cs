/*
 * Declares one internal check-in entry for server merge-to. It takes a changed tree, a check-in
 * source and options, and two Guids: a trigger transaction and a separate transaction id.
 */
using System;

namespace Codice.CM.Server
{
    public interface IInternalServerHandler
    {
        Codice.CM.Common.CheckInResult InternalCheckInForServerMergeTo(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long brId,
            Codice.CM.Common.Tree.ChangedNode changedTree,
            Codice.CM.Common.CheckinSource ciSource,
            Codice.CM.Common.CheckinOptions options,
            Guid triggerTransaction,
            Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);
    }
}
