/*
 * Holds the address, credentials, search base and TLS choice used to open LDAP connections, built
 * either from configured LdapParameters or by copying server settings with another user's
 * credentials. Every field is read-only except the user distinguished name, which is volatile and
 * can be replaced later through SetUserDistinguishedName. Static helpers decide from the user name
 * whether it already is a DN, what bind name to derive, and whether anonymous access applies.
 */
using System;

using Novell.Directory.Ldap.Utilclass;

using Codice.CM.SEIDInfo;
using Codice.LogWrapper;

namespace Codice.CM.Server.LdapProvider
{
    public class LdapConnectionSettings
    {
        public readonly TypeOfLDAPServer TypeOfServer;
        public readonly string Server;
        public readonly int Port;
        public readonly string UserName;
        public readonly string Password;
        public readonly string BaseSearch;
        public readonly bool IsAnonymousAccessAllowed;
        public readonly bool UseStartTls;

        public string UserDistinguishedName { get { return mUserDistinguishedName; } }

        LdapConnectionSettings(
            TypeOfLDAPServer typeOfServer,
            string server,
            int port,
            string baseSearch,
            bool bIsAnonymousAccessAllowed,
            string userName,
            string password,
            string userDistinguishedName,
            bool useStartTls)
        {
            TypeOfServer = typeOfServer;
            Server = server;
            Port = port;
            UserName = userName;
            Password = password;
            BaseSearch = baseSearch;
            mUserDistinguishedName = userDistinguishedName;
            IsAnonymousAccessAllowed = bIsAnonymousAccessAllowed;
            UseStartTls = useStartTls;
        }

        public static LdapConnectionSettings BuildFromLdapParameters(
            LdapParameters ldapParameters, bool useStartTls)
        {
            // Parses the server type case-insensitively. Enum.Parse throws for a name that does
            // not match any TypeOfLDAPServer value.
            TypeOfLDAPServer typeOfServer = Enum.Parse<TypeOfLDAPServer>(ldapParameters.typeOfServer, true);
            string dn = TryGetUserDistinguishedName(
                        ldapParameters.username,
                        ldapParameters.domain,
                        typeOfServer);

            return new LdapConnectionSettings(
                typeOfServer,
                ldapParameters.server,
                ldapParameters.port,
                LdapDomainConverter.GetDcDomain(ldapParameters.domain),
                AllowAnonymousAccess(ldapParameters.username, typeOfServer, ldapParameters.port),
                ldapParameters.username,
                ldapParameters.password,
                dn,
                useStartTls);
        }

        /// <summary>
        /// Keeps the server, port, search base, anonymous flag and TLS choice of the server
        /// settings, replacing only the credentials and DN. It is used to bind as a specific user.
        /// </summary>
        public static LdapConnectionSettings BuildForUser(string userName,
            string password, string dn, LdapConnectionSettings serverSettings)
        {
            return new LdapConnectionSettings(
                serverSettings.TypeOfServer,
                serverSettings.Server,
                serverSettings.Port,
                serverSettings.BaseSearch,
                serverSettings.IsAnonymousAccessAllowed,
                userName,
                password,
                dn,
                serverSettings.UseStartTls);
        }

        public bool IsUserDistinguishedNameAvailable()
        {
            return !String.IsNullOrEmpty(mUserDistinguishedName);
        }

        /// <summary>
        /// Anonymous access is refused for Active Directory, for port 636, and when the user name
        /// parses as a DN. Any other case, including an empty user name, allows it.
        /// </summary>
        public static bool AllowAnonymousAccess(string userName, TypeOfLDAPServer typeOfServer, int port)
        {
            if (typeOfServer == TypeOfLDAPServer.ActiveDirectory)
                return false;

            // The recommended port, the one always using SSL, is 636.
            if (port == 636)
                return false;

            return !TryParseDnFromUsername(userName, out string dn);
        }

        public static string TryGetUserDistinguishedName(string userName, string domain, TypeOfLDAPServer typeOfServer)
        {
            if (string.IsNullOrEmpty(userName))
                return null;

            if (TryParseDnFromUsername(userName, out string dn))
                return dn;

            if (userName.Contains('@'))
            {
                if (typeOfServer == TypeOfLDAPServer.LDAP)
                    return $"uid={userName},{domain}";
                return userName;
            }
            else if (typeOfServer == TypeOfLDAPServer.LDAP)
            {
                return null;
            }

            return userName + "@" + LdapDomainConverter.GetDottedDomain(domain);
        }

        /// <summary>
        /// Lets the DN be filled in after construction. The field is volatile, so readers on other
        /// threads see the new value.
        /// </summary>
        internal void SetUserDistinguishedName(string dn)
        {
            mUserDistinguishedName = dn;
        }

        /// <summary>
        /// Only names containing '=' are tried, and Dn does the actual parsing. A parse failure is
        /// logged at debug level and reported as false rather than thrown.
        /// </summary>
        static bool TryParseDnFromUsername(string userName, out string distinguishedName)
        {
            // An equals sign in the name means it's a dn.
            if (string.IsNullOrEmpty(userName) || !userName.Contains(@"="))
            {
                distinguishedName = null;
                return false;
            }

            try
            {
                distinguishedName = new Dn(userName).ToString();
                return true;
            }
            catch (Exception e)
            {
                mLog.DebugFormat(
                    "The userName is not a valid DN",
                    userName,
                    e.Message,
                    e.StackTrace);

                distinguishedName = null;
                return false;
            }
        }

        volatile string mUserDistinguishedName;

        static readonly ILog mLog = LogManager.GetLogger("LdapProvider");
    }
}
