/*
 * Decides whether to accept a server certificate by checking the server against a whitelist file
 * in the server directory. The file is read again on every check: lines are trimmed and
 * upper-cased, and blank lines, lines starting with '#' and duplicates are dropped. A new or
 * changed certificate is accepted when the server hostname or the certificate subject matches an
 * entry; otherwise the check returns Cancel.
 */
using System;
using System.Collections.Generic;
using System.IO;

using PlasticPipe.Certificates;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.PlasticCacheServer
{
    class WhitelistServerCertificateChecker : IChannelCertificateUI
    {
        CertOperationResult IChannelCertificateUI.AcceptNewServerCertificate(PlasticCertInfo serverCertificate)
        {
            if (ShouldAcceptCertificate(serverCertificate))
            {
                // A whitelisted server gets DoNotAddToStore, so its certificate is not put in the
                // store; any other server gets Cancel.
                return CertOperationResult.DoNotAddToStore;
            }

            return CertOperationResult.Cancel;
        }

        /// <summary>
        /// Changed certificates go through the same whitelist check as new ones.
        /// </summary>
        CertOperationResult IChannelCertificateUI.AcceptChangedServerCertificate(PlasticCertInfo serverCertificate)
        {
            if (ShouldAcceptCertificate(serverCertificate))
            {
                return CertOperationResult.DoNotAddToStore;
            }

            return CertOperationResult.Cancel;
        }

        bool IChannelCertificateUI.AcceptInvalidHostname(string certHostname, string serverHostname)
        {
            // Only the hostname being connected to is compared, case-insensitively; a null
            // hostname never matches because the list holds no nulls.
            return ReadWhitelist().Contains(serverHostname?.ToUpperInvariant());
        }

        List<string> ReadWhitelist()
        {
            List<string> whitelist = new List<string>();

            string trustedServersCertPath = Path.Combine(ServerPath.Get(), TRUSTED_SERVERS_CONF);

            // A failure to read the file is logged and leaves the list empty, so every certificate
            // is then rejected.
            try
            {
                string[] lines = File.ReadAllLines(trustedServersCertPath);

                foreach (string line in lines)
                {
                    string formattedLine = line.Trim().ToUpperInvariant();

                    if (!IsValidWhitelistLine(formattedLine))
                    {
                        continue;
                    }

                    if (whitelist.Contains(formattedLine))
                    {
                        continue;
                    }

                    whitelist.Add(formattedLine);
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to read server whitelist from file '{0}': {1}",
                    trustedServersCertPath,
                    ex.Message);

                mLog.DebugFormat(
                    "Stack trace:{0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);
            }

            return whitelist;
        }

        bool IsValidWhitelistLine(string line)
        {
            if (string.IsNullOrEmpty(line))
                return false;

            if (line.StartsWith(COMMENT_START))
                return false;

            return true;
        }

        bool ShouldAcceptCertificate(PlasticCertInfo serverCertificate)
        {
            List<string> whitelist = ReadWhitelist();

            if (whitelist.Count == 0)
                return false;

            // A null hostname becomes the empty string, which never matches because blank lines
            // are dropped.
            string serverHostname =
                serverCertificate.Hostname == null ?
                    string.Empty :
                    serverCertificate.Hostname.ToUpperInvariant();

            if (whitelist.Contains(serverHostname))
                return true;

            // After upper-casing, the subject must equal exactly "CN=" plus an entry: entry
            // myserver matches CN=MyServer but not CN=myserver, O=Org.
            string certCommonName = serverCertificate.Subject.ToUpperInvariant();
            foreach (string whitelistItem in whitelist)
            {
                if (COMMON_NAME + whitelistItem == certCommonName)
                    return true;
            }

            return false;
        }

        private const string TRUSTED_SERVERS_CONF = "plasticcached.trustedservers.conf";
        private const string COMMENT_START = "#";
        private const string COMMON_NAME = "CN=";

        static readonly ILog mLog = LogManager.GetLogger("CertificateChecker");
    }
}
