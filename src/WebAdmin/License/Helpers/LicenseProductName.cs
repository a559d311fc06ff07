/*
 * Maps a license edition to its display name, returning an empty string for any edition other than
 * Enterprise, Team or Cloud.
 */
using Codice.CM.Common;

namespace WebAdmin.License.Helpers
{
    public static class LicenseProductName
    {
        public static string GetProductName(Edition edition)
        {
            switch(edition)
            {
                case Edition.Enterprise:
                    return "Enterprise Edition";
                case Edition.Team:
                    return "Team Edition";
                case Edition.Cloud:
                    return "Cloud Edition";
            }
            return string.Empty;
        }
    }
}
