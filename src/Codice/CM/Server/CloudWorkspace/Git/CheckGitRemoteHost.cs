using System;
using System.Net;

using Codice.CM.Server.Net;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    // Resolves the host of a git remote (https, ssh, git) and rejects reserved/loopback targets
    // via the central CheckOutboundAddress policy. A file:// URL has no host and is allowed.
    internal static class CheckGitRemoteHost
    {
        internal static bool IsBlocked(string url, AllowedInternalNetworks allowed, out string host)
        {
            host = string.Empty;
            if (string.IsNullOrEmpty(url))
                return false;

            // Strings without "://" (such as scp-style user@host:path remotes or local paths) are
            // not checked here and pass.
            if (!url.Contains(SCHEME_SEPARATOR, StringComparison.Ordinal))
                return false;

            // A string with a scheme separator that does not parse as an absolute URI is rejected
            // rather than let through.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                host = GetDisplayHost(url);
                return true;
            }

            if (string.IsNullOrEmpty(uri.DnsSafeHost))
            {
                // File remotes have no host, so allow file://.
                if (uri.IsFile)
                    return false;

                host = GetDisplayHost(url);
                return true;
            }

            host = uri.DnsSafeHost;

            IPAddress[] resolved;
            try
            {
                // Resolution failures of any kind land in the catch below and block the host.
                resolved = Dns.GetHostAddresses(host);
            }
            catch (Exception)
            {
                // Fail closed on an unresolvable host.
                return true;
            }

            // Blocked for a host that resolves to nothing. Every address must pass, so one reserved entry must not slip through via another that passes.
            if (resolved.Length == 0)
                return true;

            // All resolved addresses are checked, not just the first, because the connection may
            // use any of them.
            for (int i = 0; i < resolved.Length; i++)
            {
                if (CheckOutboundAddress.IsBlocked(resolved[i], allowed))
                    return true;
            }

            return false;
        }

        // Userinfo-stripped host:port for the reject message.
        private static string GetDisplayHost(string url)
        {
            ReadOnlySpan<char> afterScheme = url.AsSpan(url.IndexOf(SCHEME_SEPARATOR, StringComparison.Ordinal) + SCHEME_SEPARATOR.Length);
            int pathStart = afterScheme.IndexOf('/');
            if (pathStart >= 0)
                afterScheme = afterScheme.Slice(0, pathStart);
            int at = afterScheme.LastIndexOf('@');
            if (at >= 0)
                afterScheme = afterScheme.Slice(at + 1);
            return afterScheme.ToString();
        }

        private const string SCHEME_SEPARATOR = "://";
    }
}
