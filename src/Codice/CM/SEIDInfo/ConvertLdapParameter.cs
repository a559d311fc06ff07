namespace Codice.CM.SEIDInfo
{
    /// <summary>
    /// Reads and writes the LDAP parameters as the security config string of server.conf:
    /// "type:server:port:user:cipherPassword:domain", or "user:cipherPassword" when no server
    /// type is set.
    /// </summary>
    public static class ConvertLdapParameter
    {
        /// <summary>
        /// Null when the string holds neither six nor two fields.
        /// </summary>
        public static LdapParameters FromSecurityConfigString(string securityConfig)
        {
            LdapParameters result;
            TryParseLdapParameters.TryFromSecurityConfigString(securityConfig, out result);
            return result;
        }

        public static string ToSecurityConfigString(LdapParameters ldapParameters)
        {
            if (string.IsNullOrEmpty(ldapParameters.typeOfServer))
            {
                return string.Join(":",
                    ldapParameters.username,
                    ldapParameters.cipherPassword);
            }

            return string.Join(":",
                ldapParameters.typeOfServer,
                ldapParameters.server,
                ldapParameters.port.ToString(),
                ldapParameters.username,
                ldapParameters.cipherPassword,
                ldapParameters.domain);
        }
    }
}
