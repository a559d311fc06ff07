/*
 * Parses a colon-separated security configuration string into LdapParameters, returning false with
 * a null result when the string is empty or does not split into exactly six or two fields.
 */
namespace Codice.CM.SEIDInfo
{
    public static class TryParseLdapParameters
    {
        public static bool TryFromSecurityConfigString(
            string securityConfig,
            out LdapParameters ldapParameters)
        {
            ldapParameters = null;
            if (string.IsNullOrEmpty(securityConfig))
                return false;

            string[] ldapParametersMaterial =
                securityConfig.Split(":".ToCharArray());

            // Six fields map by position onto the constructor arguments; the split ignores
            // context, so a value that contains a colon changes the field count.
            if (ldapParametersMaterial.Length == 6)
            {
                ldapParameters = new LdapParameters(
                ldapParametersMaterial[0],
                ldapParametersMaterial[1],
                ldapParametersMaterial[2],
                ldapParametersMaterial[3],
                ldapParametersMaterial[4],
                ldapParametersMaterial[5]);

                return true;
            }

            if (ldapParametersMaterial.Length == 2)
            {
                ldapParameters =
                    LdapParameters.CreateLdapParametersWithCipherPassword(
                        ldapParametersMaterial[0],
                        ldapParametersMaterial[1]);

                return true;
            }

            return false;
        }
    }
}
