/*
 * Reads and changes the admin console password kept in the web admin file, and looks up or resets
 * the repository server owner for an organization. Password reads go through ReadPassword, which
 * turns a missing stored value into an empty string, so callers never get null.
 */
using AdminConsolePwd;

using Codice.CM.Common;

using WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Controllers.Security
{
    public class SecurityConfiguration
    {
        internal static SecurityConfigurationModel Load(
            uint orgId, string webAdminFile)
        {
            SecurityConfigurationModel securityConfiguration = new SecurityConfigurationModel();
            securityConfiguration.Password = ReadPassword(webAdminFile);
            securityConfiguration.ServerAdmin = GetServerAdmin(orgId);

            return securityConfiguration;
        }

        internal static bool PasswordExists(string webAdminFile)
        {
            string pwdKey = ReadPassword(webAdminFile);
            // True only when a non-empty password is stored.
            return !string.IsNullOrEmpty(pwdKey);
        }

        internal static bool IsValidPassword(string passwordToCheck, string webAdminFile)
        {
            string pwdKey = ReadPassword(webAdminFile);
            // Exact, case-sensitive comparison against the stored value.
            return passwordToCheck == pwdKey;
        }

        internal static void ChangePassword(string password, string webAdminFile)
        {
            AdminPassStorage.StorePassword(password, webAdminFile);
        }

        static string GetServerAdmin(uint orgId)
        {
            return SecurityServerAdmin.GetRepositoryServerOwnerName(orgId);
        }

        static string ReadPassword(string webAdminFile)
        {
            return AdminPassStorage.GetPassword(webAdminFile) ?? string.Empty;
        }

        internal static void ResetServerAdmin(uint orgId)
        {
            SecurityServerAdmin.ResetRepositoryServerOwner(orgId);
        }
    }
}
