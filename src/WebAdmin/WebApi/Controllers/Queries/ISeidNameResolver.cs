/*
 * Declares a mapping between SEIDs and names in both directions, singly or in batches keyed by
 * SEID. The batch and reverse lookups have overloads with and without an organization name, and
 * the reverse lookup can also be told whether the name is a group.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public interface ISeidNameResolver
    {
        string ResolveSeidName(string orgName, SEID seid);
        Dictionary<SEID, string> ResolveSeidNames(IEnumerable<SEID> seids);

        Dictionary<SEID, string> ResolveSeidNames(
            string organization,
            IEnumerable<SEID> seids);

        SEID ResolveSeidFromName(string name);
        SEID ResolveSeidFromName(string orgName, string name);
        SEID ResolveSeidFromName(string orgName, string name, bool isGroup);
    }
}
