/*
 * Builds the sign-on redirect URL: a minimal AuthnRequest carrying the state id and issuer is
 * compressed, encoded and added as the SAMLRequest query parameter of the configured sign-on URL.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web;

namespace Codice.CM.Server.Saml
{
    public class SamlSignOnUrlBuilder : ISamlSignOnUrlBuilder
    {
        /// <summary>
        /// HTTP-Redirect binding: the request is raw-deflated, base64-encoded and then URL-encoded.
        /// </summary>
        public string Build(SamlSettings samlSettings, Guid id, DateTime date)
        {
            // The "req_" prefix keeps the ID a valid XML name even when the Guid starts with a
            // digit.
            string samlRequest =
                "<samlp:AuthnRequest " +
                $" ID=\"req_{id}\"" +
                " Version=\"2.0\" " +
                "IssueInstant=\"" + date.ToString("yyyy-MM-ddTHH:mm:ss.FFFZ", CultureInfo.InvariantCulture) +
                "\" xmlns:samlp=\"urn:oasis:names:tc:SAML:2.0:protocol\">" +
                "<Issuer xmlns=\"urn:oasis:names:tc:SAML:2.0:assertion\">" +
                $"{samlSettings.Issuer}" +
                "</Issuer>" +
                "</samlp:AuthnRequest>";

            string encodedSamlRequest = null;
            using (var ms = new MemoryStream())
            {
               // leaveOpen lets ms be read after the deflate stream is disposed; disposing the
               // writer first flushes all data.
               using (var def = new DeflateStream(ms, CompressionMode.Compress, true))
               using (var writer = new StreamWriter(def, new UTF8Encoding(false)))
               {
                   writer.Write(samlRequest);
               }

               // GetBuffer can return more bytes than were written, so only the first ms.Length
               // bytes are encoded.
               encodedSamlRequest =
                   Convert.ToBase64String(ms.GetBuffer(), 0, (int) ms.Length, Base64FormattingOptions.None);
            }

            // The parameter is joined with "?", so SignOnUrl is expected to have no query string;
            // UrlEncode escapes base64's "+", "/" and "=".
            return (samlSettings.SignOnUrl + "?SAMLRequest=" +
                HttpUtility.UrlEncode(encodedSamlRequest));
        }
    }
}
