/*
 * Lists the SEIDs of an organization and, for one repository, checks whether a SEID exists or gets
 * its long id.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface ISeidQuery
    {
        List<SEID> GetAllSeid(uint orgId);

        bool RepositorySeidExists(uint orgId, RepId repId, SEID seid);

        long GetRepositorySeidId(uint orgId, RepId repId, SEID seid);
    }
}
