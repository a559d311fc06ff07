/*
 * Contract that maps a list of SEID values within a repository to long ids.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data.Replication
{
    public interface ISeidIdResolver
    {
        List<long> ResolveSeidIds(RepId repId, List<SEID> seids);
    }
}
