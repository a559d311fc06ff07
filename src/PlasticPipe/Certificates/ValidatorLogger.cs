/*
 * Builds multi-line, indented text reports about TLS certificate validation outcomes and writes
 * them to the shared "Channel" logger. Each public entry point starts a StringBuilder with a
 * heading line and then hands it to AppendValidationInfo. That method fills in the sender,
 * certificate, chain and policy-error sections through smaller Append helpers, all writing into
 * the same builder. Nesting comes only from the indentation level each helper receives and passes
 * one deeper to its children. The valid and accepted entries return before building anything when
 * debug logging is off, while the rejection and error entries always build and log their text.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;

namespace PlasticPipe.Certificates
{
    public static class ValidatorLogger
    {
        /// <summary>
        /// Some entries check this logger's level to decide whether a report is assembled at all.
        /// </summary>
        public static readonly ILog Log = LogManager.GetLogger("Channel");

        /// <summary>
        /// Debug-level report for a certificate that passed validation. When debug is disabled it
        /// returns before any formatting, so the certificate and chain are not read.
        /// </summary>
        public static void LogValidCertificateInfo(
            string senderHostName,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            if (!Log.IsDebugEnabled())
                return;

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Valid certificate validation info:");
            AppendValidationInfo(
                senderHostName, certificate, chain, sslPolicyErrors,
                1, sb);

            Log.DebugFormat(sb.ToString());
        }

        /// <summary>
        /// Error-level report for an exception thrown during validation. The exception part is
        /// always written. The full certificate and chain dump is added only when info logging is
        /// enabled, so with info off the log holds just the heading and the error.
        /// </summary>
        public static void LogValidationCertificateError(
            string senderHostName,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors,
            Exception ex)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Error validating certificate:");

            if (Log.IsInfoEnabled())
            {
                AppendValidationInfo(
                    senderHostName, certificate, chain, sslPolicyErrors,
                    1, sb);
            }

            AppendErrorInfo(ex, 1, sb);

            Log.Error(sb.ToString());
        }

        /// <summary>
        /// Info-level report for a rejected certificate. Unlike the valid and accepted paths there
        /// is no level check, so the report is built on every call.
        /// </summary>
        public static void LogInvalidCertificateError(
            string senderHostName,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Rejected certificate validation info:");
            AppendValidationInfo(
                senderHostName, certificate, chain, sslPolicyErrors,
                1, sb);

            Log.Info(sb.ToString());
        }

        /// <summary>
        /// Same shape as LogValidCertificateInfo, with a heading that marks the certificate as
        /// accepted. It is also skipped entirely when debug is off.
        /// </summary>
        internal static void LogAcceptedCertificate(
            string senderHostName,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            if (!Log.IsDebugEnabled())
                return;

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Accepted certificate validation info:");
            AppendValidationInfo(
                senderHostName, certificate, chain, sslPolicyErrors,
                1, sb);

            Log.DebugFormat(sb.ToString());
        }

        /// <summary>
        /// Reports a mismatch between a stored MD5 and a received certificate. The accepted hash
        /// goes on one unindented line, and the rejected certificate's stored properties follow one
        /// level in through LogCertInfo rather than the X509 helpers.
        /// </summary>
        internal static void LogCertificateWithInvalidMd5(
            string acceptedMd5,
            PlasticCertInfo rejected)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Rejected certificate because the MD5 of the" +
                          " stored one doesn't match the new received one:");

            sb.AppendLine("Accepted certificate MD5:" + acceptedMd5);

            sb.AppendLine("Rejected certificate:");
            LogCertInfo(rejected, 1, sb);

            Log.Info(sb.ToString());
        }

        /// <summary>
        /// Writes the four sections in a fixed order, each starting at the given level; the
        /// certificate and chain headers then push their contents one level deeper. With level 1
        /// the output runs '  Sender: host', '  Certificate:', '    SHA1: ...', '  Chain:', '
        /// Policy:', '      Revocation mode: ...', '  SslPolicyErrors: None'.
        /// </summary>
        static void AppendValidationInfo(
            string senderHostName,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors,
            int indentationLvl,
            StringBuilder sb)
        {
            AppendProperty("Sender", senderHostName, indentationLvl, sb);
            AppendCertificationInfo(certificate, indentationLvl, sb);
            AppendChainInfo(chain, indentationLvl, sb);

            AppendProperty("SslPolicyErrors", sslPolicyErrors, indentationLvl, sb);
        }

        /// <summary>
        /// Indents before choosing a branch, so the 'not available' line and the 'Certificate:'
        /// header start in the same column. When conversion to X509Certificate2 succeeds, the V2
        /// fields are written and the V1 path is skipped; otherwise the V1 fields are used. The
        /// pre-increment gives the children one level more than the header.
        /// </summary>
        static void AppendCertificationInfo(
            X509Certificate certificate,
            int indentationLvl,
            StringBuilder sb)
        {
            AppendIndentation(indentationLvl, sb);
            if (certificate == null)
            {
                sb.AppendLine("Cetificate not available.");
                return;
            }

            sb.AppendLine("Certificate:");
            if (CertificateVersionConverter.TryToConvertToVersion2(
                    certificate, out X509Certificate2 certificateV2))
            {
                AppendCertificateV2Info(certificateV2, ++indentationLvl, sb);
                return;
            }

            AppendCertificateV1Info(certificate, ++indentationLvl, sb);
        }

        /// <summary>
        /// The chain policy is always written. The per-element status list is written only when
        /// PlatformIdentifier reports Windows, so logs from other platforms have no 'Status length'
        /// line.
        /// </summary>
        static void AppendChainInfo(
            X509Chain chain,
            int indentationLvl,
            StringBuilder sb)
        {
            AppendIndentation(indentationLvl, sb);
            sb.AppendLine("Chain:");
            indentationLvl++;

            AppendChainPolicy(chain.ChainPolicy, indentationLvl, sb);

            if (PlatformIdentifier.IsWindows())
            {
                AppendChainStatus(chain.ChainStatus, indentationLvl, sb);
            }
        }

        static void AppendChainPolicy(
            X509ChainPolicy chainPolicy,
            int indentationLvl,
            StringBuilder sb)
        {
            AppendIndentation(indentationLvl, sb);
            sb.AppendLine("Policy:");
            indentationLvl++;

            AppendProperty("Revocation mode", chainPolicy.RevocationMode, indentationLvl, sb);
            AppendProperty("Revocation flags", chainPolicy.RevocationFlag, indentationLvl, sb);
            AppendProperty("Verification flags", chainPolicy.VerificationFlags, indentationLvl, sb);
            AppendProperty("Verification time", chainPolicy.VerificationTime, indentationLvl, sb);
        }

        /// <summary>
        /// A null array is reported as length 0 rather than omitted, so the count line is always
        /// present. Each status flag then gets its own '* Status' line one level below the count;
        /// for example, two entries produce the count 2 followed by two bullet lines.
        /// </summary>
        static void AppendChainStatus(
            X509ChainStatus[] chainStatus,
            int indentationLvl,
            StringBuilder sb)
        {
            if (chainStatus == null)
            {
                AppendProperty("Status length", 0, indentationLvl, sb);
                return;
            }

            AppendProperty("Status length", chainStatus.Length, indentationLvl, sb);
            indentationLvl++;

            foreach (X509ChainStatus status in chainStatus)
            {
                AppendProperty("* Status", status.Status, indentationLvl, sb);
            }
        }

        /// <summary>
        /// Fallback listing for certificates that cannot be converted. It includes the serial
        /// number, which the V2 listing omits, and has no Version line.
        /// </summary>
        static void AppendCertificateV1Info(
            X509Certificate certificate,
            int indentationLvl,
            StringBuilder sb)
        {
            AppendProperty("SHA1", certificate.GetCertHashString(), indentationLvl, sb);
            AppendProperty("MD5", CertificateMd5HashCalculator.GetCertHashString(certificate), indentationLvl, sb);
            AppendProperty("Serial", certificate.GetSerialNumberString(), indentationLvl, sb);
            AppendProperty("Subject", certificate.Subject, indentationLvl, sb);
            AppendProperty("Issuer", certificate.Issuer, indentationLvl, sb);
            AppendProperty("Expiration", certificate.GetExpirationDateString(), indentationLvl, sb);
        }

        static void AppendCertificateV2Info(
            X509Certificate2 certificate,
            int indentationLvl,
            StringBuilder sb)
        {
            AppendProperty("SHA1", certificate.GetCertHashString(), indentationLvl, sb);
            AppendProperty("MD5", CertificateMd5HashCalculator.GetCertHashString(certificate), indentationLvl, sb);
            AppendProperty("Subject", certificate.Subject, indentationLvl, sb);
            AppendProperty("Issuer", certificate.Issuer, indentationLvl, sb);
            AppendProperty("Expiration", certificate.GetExpirationDateString(), indentationLvl, sb);
            AppendProperty("Version", certificate.Version, indentationLvl, sb);
        }

        /// <summary>
        /// Every property becomes one 'name: value' line. The value goes through
        /// StringBuilder.Append(object), so enums and dates print via ToString, and a null value
        /// leaves just 'name: '.
        /// </summary>
        static void AppendProperty(
            string name, object value,
            int indentationLvl, StringBuilder sb)
        {
            AppendIndentation(indentationLvl, sb);
            sb.Append(name);
            sb.Append(": ");
            sb.Append(value);
            sb.AppendLine();
        }

        /// <summary>
        /// Emits level × INDENTATION_SPACES spaces: level 1 gives 2, level 3 gives 6, and zero or
        /// negative levels emit nothing.
        /// </summary>
        static void AppendIndentation(int level, StringBuilder sb)
        {
            for (int i = 0; i < level * INDENTATION_SPACES; i++)
                sb.Append(' ');
        }

        /// <summary>
        /// Only the message line is indented. The stack trace is appended as-is on the following
        /// lines, and a null stack trace yields just an empty line.
        /// </summary>
        static void AppendErrorInfo(Exception ex, int indentationLvl, StringBuilder sb)
        {
            AppendIndentation(indentationLvl, sb);
            sb.Append("Error: ");
            sb.AppendLine(ex.Message);
            sb.AppendLine(ex.StackTrace);
        }

        /// <summary>
        /// Mirrors the certificate listing but reads values already held in PlasticCertInfo. It
        /// adds key algorithm and format, which the X509 helpers do not print.
        /// </summary>
        static void LogCertInfo(PlasticCertInfo cert, int indentationLvl, StringBuilder sb)
        {
            AppendProperty("SHA1", cert.CertHashString, indentationLvl, sb);
            AppendProperty("MD5", cert.CalculatedMd5, indentationLvl, sb);
            AppendProperty("Subject", cert.Subject, indentationLvl, sb);
            AppendProperty("Issuer", cert.Issuer, indentationLvl, sb);
            AppendProperty("Expiration", cert.ExpirationDateString, indentationLvl, sb);
            AppendProperty("KeyAlgorithm", cert.KeyAlgorithm, indentationLvl, sb);
            AppendProperty("Format", cert.Format, indentationLvl, sb);
        }

        /// <summary>
        /// Spaces per indentation level, read by AppendIndentation.
        /// </summary>
        const int INDENTATION_SPACES = 2;
    }
}
