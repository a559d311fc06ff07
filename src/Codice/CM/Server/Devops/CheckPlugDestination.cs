/*
 * Reads a plug's JSON configuration and decides whether its URL or SMTP server target is blocked,
 * leaving the network decision to CheckOutboundHost.
 */
using System;

using Newtonsoft.Json;

using Codice.CM.Server.Net;

namespace Codice.CM.Server.Devops
{
    internal static class CheckPlugDestination
    {
        internal static bool IsUrlBlocked(
            string configuration,
            AllowedInternalNetworks allowedInternalNetworks)
        {
            string target = JsonConvert.DeserializeObject<UrlPlugConfiguration>(configuration)?.Url;

            // A missing or empty URL has nothing to reach, so it is not blocked.
            if (string.IsNullOrEmpty(target))
                return false;

            // A relative or unparsable URL cannot be checked, so it is blocked.
            if (!Uri.TryCreate(target, UriKind.Absolute, out Uri uri))
                return true;

            // An absolute URI without a host, such as a local file path, is also blocked.
            if (string.IsNullOrEmpty(uri.DnsSafeHost))
                return true;

            return CheckOutboundHost.IsBlocked(uri.DnsSafeHost, allowedInternalNetworks);
        }

        internal static bool IsSmtpServerBlocked(
            string configuration,
            AllowedInternalNetworks allowedInternalNetworks)
        {
            string smtpServer = JsonConvert
                .DeserializeObject<EmailPlugConfiguration>(configuration)?.SmtpServer;

            if (string.IsNullOrEmpty(smtpServer))
                return false;

            // The SMTP server value goes to the check as given, without URI parsing.
            return CheckOutboundHost.IsBlocked(smtpServer, allowedInternalNetworks);
        }

        class UrlPlugConfiguration
        {
            public string Url;
        }

        class EmailPlugConfiguration
        {
            public string SmtpServer;
        }
    }
}
