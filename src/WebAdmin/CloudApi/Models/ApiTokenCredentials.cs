/*
 * Holds the result of checking an API token: a SEID plus a validity flag. The private constructor
 * allows only two shapes, a valid one carrying a SEID and an invalid one with a null SEID.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace WebAdmin.CloudApi.Models
{
    public struct ApiTokenCredentials
    {
        internal readonly SEID Seid;
        internal readonly bool AreValid;

        internal static ApiTokenCredentials BuildValid(SEID seid)
        {
            return new ApiTokenCredentials(seid, true);
        }

        internal static ApiTokenCredentials BuildInvalid()
        {
            return new ApiTokenCredentials(null, false);
        }

        private ApiTokenCredentials(SEID seid, bool areValid)
        {
            Seid = seid;
            AreValid = areValid;
        }
    }
}
