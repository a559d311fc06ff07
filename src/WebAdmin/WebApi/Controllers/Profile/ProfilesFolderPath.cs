/*
 * Resolves the profiles folder for an organization. Org id 0 is treated as the server's own
 * storage, and every other id gets its own folder under the cloud configuration path.
 */
namespace WebAdmin.WebApi.Controllers.Profile
{
    internal static class ProfilesFolderPath
    {
        internal static string Get(uint orgId)
        {
            // <storage>/profiles
            if (orgId == 0)
            {
                return System.IO.Path.Combine(
                    Codice.CM.Server.ServerPath.GetStorageFolder(),
                    PROFILES_FOLDER);
            }

            // <cloud-config>/org_<id>/profiles
            return System.IO.Path.Combine(
                Codice.CM.Server.ServerConf.Get().GetCloudConfigPath(),
                $"org_{orgId}",
                PROFILES_FOLDER);
        }

        private const string PROFILES_FOLDER = "profiles";
    }
}
