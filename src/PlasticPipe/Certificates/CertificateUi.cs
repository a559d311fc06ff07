/*
 * Static gateway between certificate checks and an IChannelCertificateUI handler that asks the
 * user. RegisterHandler must run before the prompting methods, since they call the handler
 * directly; IsInitialized lets callers check that first. Accepted certificates are remembered in
 * CertificatesAcceptedByUser and accepted host aliases in HostAliasesAcceptedByUser, so an
 * accepted answer is not asked for again.
 */
using System;

using Codice.CM.Common;

namespace PlasticPipe.Certificates
{
    public class CertificateUi
    {
        public static bool IsInitialized { get { return mHandler != null; } }

        public static void RegisterHandler(IChannelCertificateUI handler)
        {
            mHandler = handler;
        }

        public static CertOperationResult AcceptServerCertificateForServer(
            PlasticCertInfo cert)
        {
            // Order matters: an installed certificate wins, then an in-process acceptance, and
            // only then is the user asked.
            if (CertificateValidator.IsCertificateInstalled(cert))
            {
                //no need to discuss with the user as the same cert was already installed
                return CertOperationResult.AddToStore;
            }

            if (CertificatesAcceptedByUser.IsAcceptedPlasticCertInfo(cert))
            {
                //no need to discuss with the user as the same cert was already
                //accepted in-process
                return CertOperationResult.DoNotAddToStore;
            }

            CertOperationResult userResult = AcceptServerCertificate(cert);

            // A cancel is not recorded, so the same certificate will be asked about again on the
            // next attempt.
            if (userResult == CertOperationResult.Cancel)
                return userResult;

            if (userResult == CertOperationResult.AddToStore)
                CertificatesPendingToBeInstalled.Add(cert);

            // Both AddToStore and DoNotAddToStore mark the certificate as accepted for the rest of
            // the process; only AddToStore also queues it for installation.
            CertificatesAcceptedByUser.AddAcceptedPlasticCertInfo(cert);
            return userResult;
        }

        public static bool AcceptInvalidHostname(string certHostname, string serverHostname)
        {
            if (HostAliasesAcceptedByUser.IsAlreadyAccepted(certHostname, serverHostname))
                return true;

            bool accepted = mHandler.AcceptInvalidHostname(certHostname, serverHostname);

            if (accepted)
                HostAliasesAcceptedByUser.Add(certHostname, serverHostname);

            return accepted;
        }

        /// <summary>
        /// Returns the subject slice from "CN=" up to the next comma, prefix included: "O=Team,
        /// CN=srv, C=US" gives "CN=srv". Null or empty input gives an empty string, and text
        /// without an exact "CN=" is returned unchanged.
        /// </summary>
        public static string GetCnField(string s)
        {
            if (s == null || s.Length == 0)
                return "";

            int indexOfCn = s.IndexOf("CN=");
            if (indexOfCn == -1)
                return s;

            string sCnField = s.Substring(indexOfCn);
            int indexOfCComma = sCnField.IndexOf(',');
            if (indexOfCComma == -1)
                return sCnField;

            string sSubjectTemp = sCnField.Substring(0, indexOfCComma);
            return sSubjectTemp;
        }

        internal static CertOperationResult AcceptServerCertificate(
            PlasticCertInfo cert)
        {
            // When bAlreadyInstalledOnServer is set, the handler is asked about a changed
            // certificate instead of a new one.
            if (!cert.bAlreadyInstalledOnServer)
                return mHandler.AcceptNewServerCertificate(cert);

            return mHandler.AcceptChangedServerCertificate(cert);
        }

        static IChannelCertificateUI mHandler;
    }
}
