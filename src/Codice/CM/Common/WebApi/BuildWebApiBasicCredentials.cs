/*
 * Encodes an email and password as Base64 of the UTF-8 text "email:password", the credential form
 * used by HTTP Basic authentication.
 */
using System;
using System.Text;

namespace Codice.CM.Common.WebApi
{
    public static class BuildWebApiBasicCredentials
    {
        public static string FromUserPassword(
            string email,
            string password)
        {
            return Convert.ToBase64String(
                Encoding.UTF8.GetBytes(email + ":" + password));
        }
    }
}
