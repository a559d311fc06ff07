/*
 * Formats certificate validation details as indented multi-line text and writes it to the
 * "Channel" logger. Each entry point starts a StringBuilder with a heading, then
 * AppendValidationInfo adds the sender, certificate, chain policy, chain statuses and policy
 * errors. Nesting is carried as an indentation level, which AppendIndentation turns into two
 * spaces per level. Valid and accepted certificates are logged only when debug is enabled,
 * rejections at info and validation exceptions at error with the stack trace.
 * LogCertificateWithInvalidMd5 uses the cached PlasticCertInfo fields instead of a raw
 * certificate.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

using PlasticPipe5.Codice.LogWrapper;

namespace PlasticPipe5.PlasticPipe.Certificates
{
    internal static class ValidatorLogger
    {
        internal static readonly ILog Log = LogManager.GetLogger("Channel"); //the same logger as PlasticCertificatValidator to split the log file by area

        internal static void LogValidCertificateInfo(
            object sender, X509Certificate certificate,
            X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Returning early skips building text that would be discarded.
            if (!Log.IsDebugEnabled())
                return;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Valid certificate validation info:");
            AppendValidationInfo(sender, certificate, chain, sslPolicyErrors, 1, sb);

            Log.DebugFormat(sb.ToString());
        }

        internal static void LogAcceptedCertificate(
            object sender, X509Certificate certificate,
            X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (!Log.IsDebugEnabled())
                return;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Accepted certificate validation info:");
            AppendValidationInfo(sender, certificate, chain, sslPolicyErrors, 1, sb);

            Log.DebugFormat(sb.ToString());
        }

        internal static void LogInvalidCertificateError(
            object sender, X509Certificate certificate,
            X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // The text is built unconditionally, unlike the debug-only methods above.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Rejected certificate validation info:");
            AppendValidationInfo(sender, certificate, chain, sslPolicyErrors, 1, sb);

            Log.Info(sb.ToString());
        }

        internal static void LogCertificateWithInvalidMd5(
            string acceptedMd5, PlasticCertInfo rejected)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Rejected certificate because the MD5 of the stored " +
                          "one doesn't match the new received one:");

            sb.AppendLine("Accepted certificate MD5:" + acceptedMd5);

            sb.AppendLine("Rejected certificate:");
            LogCertInfo(rejected, 1, sb);

            Log.Info(sb.ToString());
        }

        internal static void LogValidationCertificateError(
            object sender, X509Certificate certificate,
            X509Chain chain, SslPolicyErrors sslPolicyErrors,
            Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Error validating certificate:");

            // Certificate details are included only when info logging is on, but the exception
            // message and stack trace are always appended.
            if (Log.IsInfoEnabled())
                AppendValidationInfo(sender, certificate, chain, sslPolicyErrors, 1, sb);

            AppendErrorInfo(ex, 1, sb);

            Log.Error(sb.ToString());
        }

        static void AppendValidationInfo(object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors,
            int indentationLvl,
            StringBuilder sb)
        {

            AppendProperty("Sender", sender, indentationLvl, sb);
            AppendCertificationInfo(certificate, indentationLvl, sb);
            AppendChainInfo(chain, indentationLvl, sb);
            AppendProperty("SslPolicyErrors", sslPolicyErrors, indentationLvl, sb);
        }

        static void AppendCertificationInfo(X509Certificate certificate, int indentationLvl, StringBuilder sb)
        {
            AppendIndentation(indentationLvl, sb);

            // A certificate that is not available is reported as such rather than dereferenced.
            if (certificate == null)
            {
                sb.AppendLine("Cetificate not available.");
                return;
            }

            X509Certificate2 cert2;

            sb.AppendLine("Certificate:");
            // X509Certificate2 is preferred because it exposes Version; the v1 fallback prints the
            // serial number instead.
            if (CertificateVersionConverter.TryToConvertToVersion2(certificate, out cert2))
            {                
                // The pre-increment nests the details one level below the "Certificate:" heading:
                // 2 spaces for the heading at level 1 and 4 for the details.
                AppendCertificateV2Info(cert2, ++indentationLvl, sb);
                return;
            }

            AppendCertificateV1Info(certificate, ++indentationLvl, sb);
        }

        static void AppendChainInfo(X509Chain chain, int indentationLvl, StringBuilder sb)
        {
            AppendIndentation(indentationLvl, sb);            
            sb.AppendLine("Chain:");
            ++indentationLvl;

            // Policy and status share the level under "Chain:", so with a top level of 1 both are
            // indented by 4 spaces.
            AppendChainPolicy(chain.ChainPolicy, indentationLvl, sb);
            AppendChainStatus(chain.ChainStatus, indentationLvl, sb);
        }

        static void AppendChainPolicy(X509ChainPolicy chainPolicy, int indentationLvl, StringBuilder sb)
        {
            AppendIndentation(indentationLvl, sb);            
            sb.AppendLine("Policy:");
            ++indentationLvl;

            AppendProperty("Revocation mode", chainPolicy.RevocationMode, indentationLvl, sb);
            AppendProperty("Revocation flags", chainPolicy.RevocationFlag, indentationLvl, sb);
            AppendProperty("Verification flags", chainPolicy.VerificationFlags, indentationLvl, sb);
            AppendProperty("Verification time", chainPolicy.VerificationTime, indentationLvl, sb);
        }

        static void AppendChainStatus(X509ChainStatus[] chainStatus, int indentationLvl, StringBuilder sb)
        {
            // A null status array is reported as length 0, which keeps the output shape the same.
            if (chainStatus == null)
            {
                AppendProperty("Status lenght", 0, indentationLvl, sb);
                return;
            }

            AppendProperty("Status lenght", chainStatus.Length, indentationLvl, sb);
            ++indentationLvl;

            // Each status sits one level deeper than the length line, for example 6 spaces when
            // the chain is at level 1.
            foreach (X509ChainStatus status in chainStatus)
                AppendProperty("* Status", status.Status, indentationLvl, sb);
        }

        static void AppendError(Exception ex, int indentationLvl, StringBuilder sb)
        {
            AppendIndentation(indentationLvl, sb);
        }

        static void AppendCertificateV1Info(X509Certificate certificate, int indentationLvl, StringBuilder sb)
        {
            AppendProperty("SHA1", certificate.GetCertHashString(), indentationLvl, sb);
            AppendProperty("MD5", CertificateMd5HashCalculator.GetCertHashString(certificate), indentationLvl, sb);
            AppendProperty("Serial", certificate.GetSerialNumberString(), indentationLvl, sb);
            AppendProperty("Subject", certificate.Subject, indentationLvl, sb);
            AppendProperty("Issuer", certificate.Issuer, indentationLvl, sb);
            AppendProperty("Expiration", certificate.GetExpirationDateString(), indentationLvl, sb);
        }

        static void AppendCertificateV2Info(X509Certificate2 certificate, int indentationLvl, StringBuilder sb)
        {
            AppendProperty("SHA1", certificate.GetCertHashString(), indentationLvl, sb);
            AppendProperty("MD5", CertificateMd5HashCalculator.GetCertHashString(certificate), indentationLvl, sb);
            AppendProperty("Subject", certificate.Subject, indentationLvl, sb);
            AppendProperty("Issuer", certificate.Issuer, indentationLvl, sb);
            AppendProperty("Expiration", certificate.GetExpirationDateString(), indentationLvl, sb);
            AppendProperty("Version", certificate.Version, indentationLvl, sb);
        }

        /// <summary>
        /// Values go through StringBuilder.Append(object), which writes nothing for null and uses
        /// ToString otherwise, so enum flags print as comma-separated names.
        /// </summary>
        static void AppendProperty(string name, object value, int indentationLvl, StringBuilder sb)
        {
            AppendIndentation(indentationLvl, sb);
            sb.Append(name);
            sb.Append(": ");
            sb.Append(value);
            sb.AppendLine();
        }

        static void AppendIndentation(int level, StringBuilder sb)
        {
            // Level times two spaces: level 3 gives 6 spaces, and zero or negative levels add
            // none.
            for (int i = 0; i < level * INDENTATION_SPACES; ++i)
                sb.Append(' ');
        }

        static void AppendErrorInfo(Exception ex,
            int indentationLvl, StringBuilder sb)
        {
            AppendIndentation(indentationLvl, sb);
            sb.Append("Error: ");
            sb.AppendLine(ex.Message);
            sb.AppendLine(ex.StackTrace);
        }

        static void LogCertInfo(
            PlasticCertInfo cert,
            int indentationLvl,
            StringBuilder sb)
        {
            // This reads the cached PlasticCertInfo fields, so a rejected certificate can be
            // described without its X509Certificate object.
            AppendProperty("SHA1", cert.CertHashString, indentationLvl, sb);
            AppendProperty("MD5", cert.CalculatedMd5, indentationLvl, sb);
            AppendProperty("Subject", cert.Subject, indentationLvl, sb);
            AppendProperty("Issuer", cert.Issuer, indentationLvl, sb);
            AppendProperty("Expiration", cert.ExpirationDateString, indentationLvl, sb);
            AppendProperty("KeyAlgorithm", cert.KeyAlgorithm, indentationLvl, sb);
            AppendProperty("Format", cert.Format, indentationLvl, sb);
        }

        const int INDENTATION_SPACES = 2;
    }
}
