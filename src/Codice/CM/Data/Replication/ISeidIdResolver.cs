/*
 * Declares a contract that turns a list of SEID values within one repository into a list of long
 * ids.
 */
using System.Collections.Generic;

namespace Codice.CM.Data.Replication
{
    public interface ISeidIdResolver
    {
        List<long> ResolveSeidIds(
            Codice.CM.Common.RepId repId,
            List<Codice.CM.Common.SEID> seids);
    }
}
