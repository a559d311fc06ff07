/*
 * Routes certificate questions to the single handler set by RegisterHandler, which replaces any
 * earlier one. A hostname mismatch is first looked up in HostAliasesAcceptedByUser and is only put
 * to the handler when not yet accepted; a yes is remembered there. AcceptServerCertificate chooses
 * the changed-certificate prompt when the subject already exists in the custom store, and the
 * new-certificate prompt otherwise.
 */
using System;

namespace PlasticPipe5.PlasticPipe.Certificates
{
    public class CertificateUi
    {
        public static bool IsInitialized { get { return mHandler != null; } }

        public static void RegisterHandler(IChannelCertificateUI handler)
        {
            mHandler = handler;
        }

        public static bool AcceptInvalidHostname(string certHostname, string serverHostname)
        {
            if (HostAliasesAcceptedByUser.IsAlreadyAccepted(certHostname, serverHostname))
                return true;

            bool hostIsValid = mHandler.AcceptInvalidHostname(certHostname, serverHostname);

            if (hostIsValid)
                HostAliasesAcceptedByUser.Add(certHostname, serverHostname);

            return hostIsValid;
        }

        /// <summary>
        /// Returns the part from "CN=" up to the next comma, keeping the prefix: "O=Org, CN=host,
        /// OU=Dev" gives "CN=host". Null or empty input gives an empty string, and input without
        /// "CN=" comes back unchanged.
        /// </summary>
        public static string GetCnField(string s)
        {
            if (s == null || s.Length == 0)
                return "";

            int iPos = s.IndexOf ("CN=");

            if (iPos == -1)
                return s;

            string temp = s.Substring(iPos);

            int iComma = temp.IndexOf (',');

            if (iComma == -1)
                return temp;

            string result = temp.Substring (0, iComma);

            return result;
        }

        internal static CertOperationResult AcceptServerCertificate(PlasticCertInfo cert)
        {
            if (cert.bAlreadyInstalledOnServer)
                return mHandler.AcceptChangedServerCertificate(cert);

            return mHandler.AcceptNewServerCertificate(cert);
        }

        static IChannelCertificateUI mHandler = null;
    }
}
