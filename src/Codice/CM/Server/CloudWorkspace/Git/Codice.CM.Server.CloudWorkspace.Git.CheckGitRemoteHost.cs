/*
 * Decides whether a remote Git URL must be refused, based on where its host resolves. Strings
 * without "://" and file URIs pass. Unparseable URLs, non-file URLs with no host, failed or empty
 * DNS lookups, and hosts with any address that CheckOutboundAddress blocks under the allowed
 * networks are all blocked. The out host reports the host that was judged; when Uri parsing yields
 * none, it is cut from the raw text.
 */
using System;
using System.Net;

using Codice.CM.Server.Net;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    internal static class CheckGitRemoteHost
    {
        internal static bool IsBlocked(string url, AllowedInternalNetworks allowed, out string host)
        {
            host = string.Empty;

            if (string.IsNullOrEmpty(url))
                return false;

            // Remotes without a scheme, such as "user@host:repo", are not checked here and count
            // as not blocked.
            if (!url.Contains("://", StringComparison.Ordinal))
                return false;

            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                host = GetDisplayHost(url);
                return true;
            }

            if (string.IsNullOrEmpty(uri.DnsSafeHost))
            {
                if (uri.IsFile)
                    return false;

                host = GetDisplayHost(url);
                return true;
            }

            host = uri.DnsSafeHost;
            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(host);
            }
            catch (Exception)
            {
                return true;
            }

            if (addresses.Length == 0)
                return true;

            for (int i = 0; i < addresses.Length; i++)
            {
                if (CheckOutboundAddress.IsBlocked(addresses[i], allowed))
                    return true;
            }

            return false;
        }

        static string GetDisplayHost(string url)
        {
            ReadOnlySpan<char> afterScheme = url.AsSpan(url.IndexOf("://", StringComparison.Ordinal) + 3);

            int pathSeparatorIdx = afterScheme.IndexOf('/');
            if (pathSeparatorIdx >= 0)
                afterScheme = afterScheme.Slice(0, pathSeparatorIdx);

            int credentialsSeparatorIdx = afterScheme.LastIndexOf('@');
            if (credentialsSeparatorIdx >= 0)
                afterScheme = afterScheme.Slice(credentialsSeparatorIdx + 1);

            return afterScheme.ToString();
        }
    }
}
