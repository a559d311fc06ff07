/*
 * Creates SEID records in a repository as active for testing or import, as inactive, or as a batch
 * for a push. It also updates the data value of a SEID.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface ISeidStore
    {
        /// <summary>
        /// The only method here that takes no orgId.
        /// </summary>
        void CreateActiveSeidForTesting(RepId repId, SEID seid);

        void CreateActiveSeidForImport(uint orgId, RepId repId, SEID seid);

        void CreateInactiveSeid(uint orgId, RepId repId, SEID seid);

        void CreateSeidsForPush(uint orgId, RepId repId, List<SEID> seids);

        void UpdateSeidData(uint orgId, SEID oldSeid, string newDataValue);
    }
}
