/*
 * Checks git client credentials by encoding the password to suit the server's authentication mode.
 * It passes the result with the user name to an IValidate implementation, which returns the SEID.
 */
using System;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.GitRepo
{
    internal static class ValidateUser
    {
        internal class User
        {
            internal readonly string UserName;
            internal readonly string Password;

            internal User(string username, string password)
            {
                UserName = username;
                Password = password;
            }
        }

        internal interface IValidate
        {
            SEID Validate(string user, string password);
        }

        internal static SEID Validate(
            User user,
            SEIDWorkingMode workingMode,
            IValidate validate)
        {
            // Only AD, LDAP and user/password modes are accepted. Any other mode throws a plain
            // Exception, which CheckRepositoryPermissions does not turn into Unauthorized.
            if (workingMode != SEIDWorkingMode.ADWorkingMode &&
                workingMode != SEIDWorkingMode.LDAPWorkingMode &&
                workingMode != SEIDWorkingMode.UPWorkingMode)
            {
                throw new Exception(
                    "git client call cannot be authenticated since the server authentication is not based on user/password.");
            }

            string encryptedPassword = GetEncryptedPassword(workingMode, user.Password);

            return validate.Validate(user.UserName, encryptedPassword);
        }

        static string GetEncryptedPassword(SEIDWorkingMode workingMode, string password)
        {
            // User/password mode uses the one-way cipher. AD and LDAP, the only other modes that
            // get past the check in Validate, use GetCipherPassword.
            if (workingMode == SEIDWorkingMode.UPWorkingMode)
                return GetUPModePassword(password);

            return GetLDAPModePassword(password);
        }

        static string GetUPModePassword(string password)
        {
            return CryptoServices.GetOneWayCipherPassword(password, false);
        }

        static string GetLDAPModePassword(string password)
        {
            return CryptoServices.GetCipherPassword(password);
        }
    }
}
