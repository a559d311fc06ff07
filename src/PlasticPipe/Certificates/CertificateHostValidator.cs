/*
 * Decides whether a certificate whose host name differs from the server's may still be used, and
 * extracts the host name a certificate was issued to. IsValidCertificateHost never compares the
 * two names itself. It relies on IsAcceptedByUser, which asks the registered CertificateUi handler
 * when one exists, and otherwise counts only host alias pairs already accepted in this process.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace PlasticPipe.Certificates
{
    public static class CertificateHostValidator
    {
        public static bool IsValidCertificateHost(
            string hostName,
            string certHostName)
        {
            // A certificate without a resolvable host name is rejected at once, before any user
            // prompt.
            if (certHostName == null)
            {
                ValidatorLogger.Log.Debug("The certificate host cannot be found.");
                return false;
            }

            bool bAccepted = IsAcceptedByUser(
                certHostName,
                hostName);

            if (bAccepted)
            {
                ValidatorLogger.Log.DebugFormat(
                    "The certificate issued to {0} is acepted to {1}.",
                    certHostName, hostName);
            }

            return bAccepted;
        }

        public static string GetCertificateHostName(
            X509Certificate certificate)
        {
            if (certificate == null)
                return null;

            // The simple name from an X509Certificate2 is preferred; an empty result falls through
            // to parsing the subject text.
            if (CertificateVersionConverter.TryToConvertToVersion2(
                certificate, out X509Certificate2 certificate2))
            {
                string hostName1 = certificate2.GetNameInfo(
                    X509NameType.SimpleName, false);

                if (!string.IsNullOrEmpty(hostName1))
                    return hostName1;
            }

            // Captures everything after the equals sign up to the next comma, so the subject
            // "CN=build.local, O=Team" yields "build.local". A subject with two CN entries gives
            // two matches and therefore null.
            Regex regex = new Regex(@"CN\s*=\s*([^,]*)");

            MatchCollection matches = regex.Matches(certificate.Subject);

            if (matches.Count != 1)
                return null;

            if (!matches[0].Success)
                return null;

            if (matches[0].Groups.Count < 2)
                return null;

            return matches[0].Groups[1].Value.ToString();
        }

        static bool IsAcceptedByUser(
            string certHostName,
            string hostName)
        {
            // With no UI registered nobody can be asked, so only pairs accepted earlier count.
            if (!CertificateUi.IsInitialized)
                return HostAliasesAcceptedByUser.IsAlreadyAccepted(certHostName, hostName);

            // This call may prompt the user; CertificateUi caches a positive answer, so later
            // checks of the same pair do not ask again.
            if (!CertificateUi.AcceptInvalidHostname(certHostName, hostName))
            {
                ValidatorLogger.Log.InfoFormat("The certificate issued to {0} has not been accepted to {1} by the user.",
                    certHostName, hostName);

                return false;
            }

            ValidatorLogger.Log.InfoFormat("The certificate issued to {0} has been accepted to {1} by the user.",
                certHostName, hostName);

            return true;
        }
    }
}
