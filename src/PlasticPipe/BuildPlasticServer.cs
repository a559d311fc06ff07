/*
 * Turns server strings into PlasticServer values and caches the results per instance. FromString
 * splits off an optional protocol before "://", drops any path after the first slash and any
 * organization part, and resolves what remains in one of three ways: as host:port, as a cloud
 * alias or host name, or as the "local" alias. A string with no resolvable host maps to
 * PlasticServer.Invalid. Both valid and invalid results are cached under the exact input string. A
 * server set through SetAlternativeCloudServer counts as one more cloud host, and cache reads and
 * writes lock the dictionary.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;

namespace PlasticPipe
{
    public class BuildPlasticServer
    {
        public void SetAlternativeCloudServer(string alternativeCloudServerUrl)
        {
            // The alternative itself goes through FromString and is cached. Entries cached before
            // this call are not parsed again, so they keep their earlier cloud or non-cloud
            // result.
            mAlternativeCloudServer = FromString(alternativeCloudServerUrl);
        }

        public PlasticServer FromString(string url)
        {
            if (url == null)
                return PlasticServer.Invalid;

            PlasticServer result;
            // Keys compare ordinally, so "Host:1" and "host:1" are parsed and cached separately.
            if (mPlasticServerCache.TryGet(url, out result))
                return result;

            string urlToCache = url;

            string protocol = ParseProcotol(url);

            string host;
            int port;
            string organization;
            string cloudAlias;
            bool isLocalOnly;
            ParseHost(
                url,
                mAlternativeCloudServer,
                ref protocol,
                out host,
                out port,
                out organization,
                out cloudAlias,
                out isLocalOnly);

            // Invalid results are cached as well, so a bad string is parsed only once.
            if (string.IsNullOrEmpty(host))
            {
                mPlasticServerCache.Set(url, PlasticServer.Invalid);
                return PlasticServer.Invalid;
            }

            // "plastic" is used only when neither the URL nor the host resolution supplied a
            // protocol.
            if (string.IsNullOrEmpty(protocol))
                protocol = DEFAULT_PROTOCOL;

            result = new PlasticServer(
                urlToCache, protocol, host, port, organization, cloudAlias,
                isLocalOnly, GetFullFormedUrl(protocol, host, port));

            mPlasticServerCache.Set(url, result);
            return result;
        }

        public bool IsCloudUrl(string url)
        {
            PlasticServer server = FromString(url);

            // This is a reference comparison, which relies on every failed parse returning the
            // single Invalid instance.
            if (ReferenceEquals(server, PlasticServer.Invalid))
                return false;

            return server.IsCloud;
        }

        public class PlasticServerCache
        {
            internal bool TryGet(string server, out PlasticServer result)
            {
                result = null;

                if (mCachedServers == null)
                    return false;

                lock(mCachedServers)
                {
                    return mCachedServers.TryGetValue(server, out result);
                }
            }

            internal void Set(string url, PlasticServer value)
            {
                if (mCachedServers == null)
                    return;

                lock(mCachedServers)
                {
                    if (mCachedServers.ContainsKey(url))
                        return;

                    mCachedServers.Add(url, value);
                }
            }

            public void DisableForTesting()
            {
                mCachedServers = null;
            }

            Dictionary<string, PlasticServer> mCachedServers =
                new Dictionary<string, PlasticServer>();
        }

        internal static string ParseProcotol(string url)
        {
            string [] split = url.Split(
                new string[] { ProtocolSeparator }, StringSplitOptions.RemoveEmptyEntries);

            if (split.Length < 2)
                return null;

            return split[0];
        }

        static void ParseHost(
            string url,
            PlasticServer alternativeCloudServer,
            ref string protocol,
            out string host,
            out int port,
            out string organization,
            out string cloudAlias,
            out bool bIsLocalOnly)
        {
            string protoLessUrl = SafeExtractProtocol(url, protocol);

            string serverString = SafeExtractUri(protoLessUrl);
            // The organization part is removed before the ":" test, so that test sees only the
            // host and port.
            organization = ServerOrganizationParser.GetOrganizationFromServer(serverString);

            if (!string.IsNullOrEmpty(organization))
                serverString = ServerOrganizationParser.GetServerWithoutOrganization(serverString);

            host = string.Empty;
            cloudAlias = string.Empty;
            port = 0;
            bIsLocalOnly = false;
            string foundCloudAlias = string.Empty;

            if (serverString.Contains(":"))
            {
                // Any ":" sends the string here, even a cloud name with an explicit port. A port
                // that does not parse leaves host empty, and FromString then returns Invalid.
                ParseHostWithPort(serverString, out host, out port);
            }
            else if (IsCloudHost(serverString, alternativeCloudServer, out foundCloudAlias))
            {
                // A bare cloud alias gets a placeholder host and port -1, and any protocol other
                // than "sudt" or "ssl" is replaced with "ssl".
                ParseCloudAlias(out host, out port, ref protocol);
            }
            else if (IsLocalOnlyServer(serverString))
            {
                ParseLocalOnlyServerAlias(out host, out port, out protocol, out bIsLocalOnly);
            }

            if (!string.IsNullOrEmpty(foundCloudAlias))
                cloudAlias = foundCloudAlias;

            if (string.IsNullOrEmpty(host))
                return;

            // This second check covers a cloud host given with a port. Unlike ParseCloudAlias, it
            // defaults the protocol to "ssl" only when none was given and keeps any explicit
            // protocol.
            if (IsCloudHost(host, alternativeCloudServer, out foundCloudAlias))
            {
                if (string.IsNullOrEmpty(protocol))
                    protocol = DEFAULT_CLOUD_PROTOCOL;

                // Note that cloud urls can include a cloud alias in the same position of the
                // host name, e.g. host:port/org:cloudname:user
                if (!string.IsNullOrEmpty(foundCloudAlias))
                    cloudAlias = foundCloudAlias;
            }
        }

        static string SafeExtractUri(string serverPart)
        {
            string result = serverPart;

            int slashIndex = serverPart.IndexOf('/');
            // The test is greater than 0, so a slash at index 0 is kept. For example, "h:1/repo"
            // becomes "h:1", but "/h" stays unchanged.
            if (slashIndex > 0)
                result = serverPart.Substring(0, slashIndex);

            return result;
        }

        static void ParseHostWithPort(
            string hostPart,
            out string host,
            out int port)
        {
            // The caller ensured there is a ":", so m[1] exists. Extra pieces are ignored: "a:1:b"
            // gives host "a" and port 1.
            string[] m = hostPart.Split(':');

            host = string.Empty;

            if (!int.TryParse(m[1], out port))
                return;

            host = m[0];
        }

        static void ParseCloudAlias(
            out string host,
            out int port,
            ref string protocol)
        {
            host = UNRESOLVED_CLOUD_REGION_HOST_NAME;
            port = -1;

            if (protocol != "sudt" && protocol != "ssl")
                protocol = DEFAULT_CLOUD_PROTOCOL;
        }

        static void ParseLocalOnlyServerAlias(
            out string host,
            out int port,
            out string protocol,
            out bool bIsLocalOnly)
        {
            host = LOCAL_ONLY_SERVER_HOST_NAME;
            port = LOCAL_ONLY_SERVER_PORT;
            bIsLocalOnly = true;
            protocol = "plastic";
        }

        internal static string SafeExtractProtocol(string url, string protocol)
        {
            if (protocol == null)
                return url;

            if (!url.StartsWith(protocol))
                return url;

            return url.Substring(protocol.Length+ProtocolSeparator.Length);
        }

        static bool IsCloudHost(
            string host,
            PlasticServer alternativeCloudServer,
            out string cloudAlias)
        {
            if (string.IsNullOrEmpty(host))
            {
                cloudAlias = null;
                return false;
            }

            // Checks run in order: first CloudServer.Aliases, which returns the matching alias as
            // listed, then the two fixed host names, then the alternative server's host. The first
            // two checks ignore case under the invariant culture and the last uses ordinal
            // ignore-case.
            foreach (var alias in CloudServer.Aliases)
            {
                if (host.Equals(alias, StringComparison.InvariantCultureIgnoreCase))
                {
                    cloudAlias = alias;
                    return true;
                }
            }

            if (host.Equals(CLOUD_HOST_NAME, StringComparison.InvariantCultureIgnoreCase) ||
                host.Equals(CLOUD_AZURE_HOST_NAME, StringComparison.InvariantCultureIgnoreCase)
                /* Keep this https host for backwards compatibility */)
            {
                cloudAlias = CLOUD_ALIAS;
                return true;
            }

            if (!ReferenceEquals(alternativeCloudServer, PlasticServer.Invalid) &&
                host.Equals(alternativeCloudServer.Host, StringComparison.OrdinalIgnoreCase))
            {
                cloudAlias = CLOUD_ALIAS;
                return true;
            }

            cloudAlias = null;
            return false;
        }

        internal static bool IsLocalOnlyServer(string host)
        {
            if (string.IsNullOrEmpty(host))
                return false;

            return host.Equals(
                LOCAL_ONLY_SERVER_ALIAS, StringComparison.InvariantCultureIgnoreCase);
        }

        static string GetFullFormedUrl(string protocol, string host, int port)
        {
            return $"{protocol}{ProtocolSeparator}{host}:{port}";
        }

        PlasticServerCache mPlasticServerCache = new PlasticServerCache();

        PlasticServer mAlternativeCloudServer = PlasticServer.Invalid;

        const string CLOUD_HOST_NAME = "cloud.vcs-service.example";
        public const string UNRESOLVED_CLOUD_REGION_HOST_NAME = "unresolved-cloud-region.vcs-service.example";
        const string CLOUD_AZURE_HOST_NAME = "production-vcs.cloudhost.example";

        internal const string ProtocolSeparator = "://";

        const string DEFAULT_PROTOCOL = "plastic";
        const string DEFAULT_CLOUD_PROTOCOL = "ssl";
        const string CLOUD_ALIAS = "cloud";
        const string LOCAL_ONLY_SERVER_ALIAS = "local";

        const string LOCAL_ONLY_SERVER_HOST_NAME = "127.0.0.1";
        const int LOCAL_ONLY_SERVER_PORT = 8084;
    }
}
