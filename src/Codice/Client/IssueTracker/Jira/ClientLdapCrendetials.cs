/*
 * Reads LDAP credentials from client.conf and reports them as available only when its WorkingMode
 * element says LDAPWorkingMode and its SecurityConfig element parses into LdapParameters. The
 * result is loaded on first use and cached in a static field. Later edits to the file are
 * therefore not picked up for the rest of the process.
 */
using System;

using Codice.CM.SEIDInfo;
using System.IO;
using System.Xml.Linq;
using Codice.Utils;

namespace Codice.Client.IssueTracker.Jira
{
    internal static class ClientLdapCrendetials
    {
        const string CONFIG_FILE_NAME = "client.conf";
        const string WORKING_MODE_KEY = "WorkingMode";
        const string LDAP_WORKING_MODE = "LDAPWorkingMode";
        const string SECURITY_CONFIG_KEY = "SecurityConfig";

        internal static bool AreAvailable()
        {
            return GetConfig().IsLdap;
        }

        internal static string GetUser()
        {
            return GetConfig().User;
        }

        internal static string GetPassword()
        {
            return GetConfig().Password;
        }

        /// <summary>
        /// This is double-checked locking: the unlocked read serves the common case, and the second
        /// check inside the lock stops two threads from both loading. If LoadConfig throws, mConfig
        /// stays null, so the next call tries again.
        /// </summary>
        private static Config GetConfig()
        {
            Config localConfig = mConfig;
            if (localConfig != null)
                return localConfig;

            lock (mSyncLock)
            {
                if (mConfig != null)
                    return mConfig;

                mConfig = LoadConfig();
                return mConfig;
            }
        }

        private static Config LoadConfig()
        {
            string configFile = ConfigFileLocation.GetConfigFilePath(CONFIG_FILE_NAME);

            // We check if configFile exists because if not, the call to load
            // causes an exception.
            if (!File.Exists(configFile))
                return new Config(false, null, null);

            XDocument doc = XDocument.Load(configFile);
            // Element looks only at direct children of the root. A missing element becomes null
            // through GetValue, which is treated as not LDAP.
            string workingModeVal = GetValue(doc.Root.Element(WORKING_MODE_KEY));

            // The mode is compared case-insensitively, so ldapworkingmode also counts.
            if (string.IsNullOrEmpty(workingModeVal) ||
                !workingModeVal.Equals(
                    LDAP_WORKING_MODE, StringComparison.OrdinalIgnoreCase))
            {
                return new Config(false, null, null);
            }

            string securityConfigVal = GetValue(doc.Root.Element(SECURITY_CONFIG_KEY));

            LdapParameters ldapParams;
            if (!TryParseLdapParameters.TryFromSecurityConfigString(
                securityConfigVal, out ldapParams))
            {
                return new Config(false, null, null);
            }

            // Only the username and the clear password are kept; the other LDAP settings are
            // dropped.
            return new Config(true, ldapParams.username, ldapParams.password);
        }

        private static string GetValue(XElement element)
        {
            if (element == null)
                return null;

            return element.Value;
        }

        private class Config
        {
            internal readonly bool IsLdap;
            internal readonly string User;
            internal readonly string Password;

            internal Config(bool isLdap, string user, string password)
            {
                IsLdap = isLdap;
                User = user;
                Password = password;
            }
        }

        private static Config mConfig;
        private static object mSyncLock = new object();
    }
}
