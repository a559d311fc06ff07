/*
 * Holds LDAP connection settings and keeps a clear password alongside its ciphered form, using
 * CryptoServices to derive one from the other. The public constructor takes a ciphered password
 * and the port as text. The factory methods build a user-only instance from a clear password, a
 * token or a cipher.
 */
using Codice.Utils;

namespace Codice.CM.SEIDInfo
{
    public class LdapParameters
    {
        public string typeOfServer = null;
        public string server;
        public int port = 0;
        public string username;
        public string password;
        public string domain = null;
        public string cipherPassword;

        /// <summary>
        /// The port arrives as text. An empty string gives 389, the standard LDAP port. Any other
        /// value goes through int.Parse, so "636" gives 636.
        /// </summary>
        public LdapParameters(string typeOfServer, string server,
                              string port, string username,
                              string password, string domain)
                              
        {
            this.typeOfServer = typeOfServer;
            this.server = server;
            this.username = username;
            this.domain = domain;
            this.SetCipherPassword(password);

            if (port != string.Empty)
                this.port = int.Parse(port);
            else
                this.port = 389;
        }

        LdapParameters(string username)
        {
            this.username = username;
        }

        public static LdapParameters CreateLdapParametersWithClearPassword(
            string username, string clearPassword)
        {
            LdapParameters result = new LdapParameters(username);
            result.SetClearPassword(clearPassword);
            return result;
        }

        public static LdapParameters CreateLdapParametersWithToken(
            string username, string token)
        {
            LdapParameters result = new LdapParameters(username);
            result.SetToken(token);
            return result;
        }

        internal static LdapParameters CreateLdapParametersWithCipherPassword(
            string username, string cipher)
        {
            // Passing "0" as the port keeps the constructor from falling back to 389, so the port
            // stays 0.
            return new LdapParameters(
                null, /*typeOfServer*/
                "", /*server*/
                "0", /*port*/
                username,
                cipher,
                null); /*domain*/
        }

        public static string GetClearLdapPassword(string passwd)
        {
            return CryptoServices.GetClearPassword(passwd);
        }

        /// <summary>
        /// cipherPassword is assigned before deciphering, so if deciphering throws it still holds
        /// the input while password becomes empty.
        /// </summary>
        void SetCipherPassword(string passwd)
        {
            try
            {
                this.cipherPassword = passwd;
                this.password = GetClearLdapPassword(passwd);
            }
            catch (System.Exception)
            {
                this.password = string.Empty;
            }
        }

        /// <summary>
        /// Here the order is reversed: password is set first and then emptied if ciphering throws.
        /// In that case cipherPassword keeps its previous value, which is null for instances built
        /// by the private constructor.
        /// </summary>
        void SetClearPassword(string passwd)
        {
            try
            {
                this.password = passwd;
                this.cipherPassword = CryptoServices.GetCipherPassword(passwd);
            }
            catch (System.Exception)
            {
                this.password = string.Empty;
            }
        }

        /// <summary>
        /// A token is stored unchanged in both fields, with no ciphering.
        /// </summary>
        void SetToken(string token)
        {
            this.password = token;
            this.cipherPassword = token;
        }
    }
}
