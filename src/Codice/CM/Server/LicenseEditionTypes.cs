using Codice.CM.Common;

namespace Codice.CM.Server
{
    /// <summary>
    /// Which product edition a license is for.
    /// </summary>
    public static class LicenseEditionTypes
    {
        public static bool IsTeamEdition(LicenseData licData)
        {
            return (Edition)licData.Edition == Edition.Team;
        }
    }
}
