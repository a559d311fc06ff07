/*
 * Maps each authentication working mode to text for the admin pages. GetName gives the short label
 * used in option lists and badges. GetDescription gives a paragraph explaining where users come
 * from and how secure the mode is. Both cover the same six modes and return null for any other
 * value, so callers must handle null.
 */
using Codice.CM.Common;

namespace WebAdmin.Configuration.Helpers
{
    public static class SEIDWorkingModeDescription
    {
        public static string GetDescription(SEIDWorkingMode mode)
        {
            switch (mode)
            {
                case SEIDWorkingMode.NameWorkingMode:
                    return LOCAL_NAME_DESCRIPTION;
                case SEIDWorkingMode.NameIDWorkingMode:
                    return LOCAL_NAME_ID_DESCRIPTION;
                case SEIDWorkingMode.ADWorkingMode:
                    return ACTIVE_DIRECTORY_DESCRIPTION;
                case SEIDWorkingMode.LDAPWorkingMode:
                    return LDAP_DESCRIPTION;
                case SEIDWorkingMode.UPWorkingMode:
                    return USER_AND_PASSWORD_DESCRIPTION;
                case SEIDWorkingMode.SAMLWorkingMode:
                    return SAML_DESCRIPTION;
            }

            // Reached only for a mode without a case, so callers get null rather than an empty
            // string.
            return null;
        }

        /// <summary>
        /// SEIDWorkingModeSelectListItemHelper offers only modes that this method names. SEIDSpan
        /// inserts the result into HTML unencoded, so the text is emitted as markup.
        /// </summary>
        public static string GetName(SEIDWorkingMode mode)
        {
            switch (mode)
            {
                case SEIDWorkingMode.NameWorkingMode:
                    return "Local name";
		case SEIDWorkingMode.NameIDWorkingMode:
                    return "Name + ID";
                case SEIDWorkingMode.ADWorkingMode:
                    return "Active Directory";
                case SEIDWorkingMode.LDAPWorkingMode:
                    return "LDAP";
                case SEIDWorkingMode.UPWorkingMode:
                    return "User and password";
                case SEIDWorkingMode.SAMLWorkingMode:
                    return "SAML";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Both local modes are described as taking users from the operating system and as unsafe
        /// outside a secured network. This matches SEIDHelpers.IsSecure returning false for them.
        /// </summary>
        const string LOCAL_NAME_DESCRIPTION = 
@"Local Name mode gets users and groups from the operating system. Only the name is checked. If the client identifies itself with a user known to the server, it will be considered a valid user. Name mode is good for testing, but normally unsecure unless the underlying network is strongly secured (and users can’t access the network with the user name they want).";

	const string LOCAL_NAME_ID_DESCRIPTION =
@"Name + ID mode gets users and groups from the operating system. The name and ID of the user is checked. If the client identifies itself with a user and ID known to the server, it will be considered a valid user. Name + ID mode is good for testing, but normally unsecure unless the underlying network is strongly secured (and users can’t access the network with the user name and id they want).";

        /// <summary>
        /// The remaining four texts describe modes that get identities from a directory, from
        /// configured user and group files, or from SAML. SEIDHelpers.IsSecure labels all four as
        /// secure.
        /// </summary>
        const string ACTIVE_DIRECTORY_DESCRIPTION = @"For Windows servers only. Active Directory mode retrieves users and groups from the Active Directory configured for the server machine. Clients need to belong to the same AD domain to authenticate.";

        const string LDAP_DESCRIPTION =  @"LDAP mode retrieves users and groups from a designated LDAP server. Clients will have to enter their credentials to authenticate with the server.";

        const string USER_AND_PASSWORD_DESCRIPTION = @"User and password mode uses groups and users defined by the Plastic SCM administrator in the users.conf and groups.conf files. The mode is secure and used by many organizations who need to bypass corporate LDAP/AD directories.";

        const string SAML_DESCRIPTION = @"SAML mode retrieves users and groups from Microsoft Entra. Clients will have to enter their app registration configurations in Azure Portal.";
    }
}
