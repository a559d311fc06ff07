/*
 * Builds REST URIs for the cloud Web API and related services. Endpoints are an ordered list of
 * alias and base URI pairs, read from a user config file or taken from built-in defaults. An
 * optional '.redirections' file next to it maps whole URI templates to replacements. Each getter
 * picks a base URI by fixed position or by alias, and BuildUri escapes the arguments and fills
 * them into the partial URI's '{n}' placeholders, going through the redirection table whenever one
 * was loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;

using PlasticPipe;

using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.Common.WebApi
{
    public class PlasticWebApiUris
    {
        /// <summary>
        /// One endpoint: the alias used to choose it and the base URI that relative paths are
        /// resolved against.
        /// </summary>
        public class EndpointUri
        {
            public readonly string CloudAlias;
            public readonly Uri RestBaseUri;

            public EndpointUri(string cloudAlias, Uri restBaseUri)
            {
                CloudAlias = cloudAlias;
                RestBaseUri = restBaseUri;
            }

            /// <summary>
            /// Returns null when the file is missing or when any read or URI parse error occurs, so
            /// one bad URI discards the whole file. Lines that ParseLine rejects are only skipped,
            /// which can leave an empty list.
            /// </summary>
            public static List<EndpointUri> ReadFromFile(string filePath)
            {
                if (!File.Exists(filePath))
                    return null;

                List<EndpointUri> result = new List<EndpointUri>();

                try
                {
                    using (FileStream fileStream = File.OpenRead(filePath))
                    using (StreamReader sr = new StreamReader(fileStream))
                    {
                        string line;

                        while ((line = sr.ReadLine()) != null)
                        {
                            EndpointUri endpointUri = ParseLine(line);

                            if (endpointUri != null)
                                result.Add(endpointUri);
                        }
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Cannot read URIs specified at '{0}'. {1}", filePath, ex.Message);
                    mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                    return null;
                }
            }

            static EndpointUri ParseLine(string line)
            {
                if (line == null)
                    return null;

                line = line.Trim();

                if (string.IsNullOrEmpty(line))
                    return null;

                if (line.StartsWith("//"))
                    return null;

                // A line without ';' is a bare URI given the alias 'cloud'. 'alias;uri' sets both,
                // and a line with more than one ';' is skipped. An invalid URI throws, and
                // ReadFromFile catches it.
                if (line.IndexOf(';') < 0)
                    return new EndpointUri("cloud", new Uri(line));

                string[] split = line.Split(';');

                if (split.Length != 2)
                {
                    mLog.DebugFormat("Malformed line in webapi.conf: '{0}'", line);
                    return null;
                }

                return new EndpointUri(split[0], new Uri(split[1]));
            }
        }


        /// <summary>
        /// Reads endpoints from the 'webapi.conf' path that ConfigFileLocation returns, with the
        /// built-in list as fallback.
        /// </summary>
        public static PlasticWebApiUris BuildDefault()
        {
            return new PlasticWebApiUris(
                ConfigFileLocation.GetConfigFilePath(USER_DEFINED_URIS_FILE), DEFAULT_URIS);
        }

        public PlasticWebApiUris(
            string configFilePath, List<EndpointUri> defaultUris)
        {
            mUrisToUse = GetUrisToUse(configFilePath, defaultUris);
            // The redirections file is the config path with '.redirections' appended; it is read
            // even when the config file itself is absent.
            mRedirections = GetRedirections(configFilePath + ".redirections");
        }
    
        /// <summary>
        /// Uses the first endpoint. partialUri is a composite format string: with 'api/users/{0}'
        /// and argument 'a b', the path ends in 'api/users/a%20b', resolved against the base URI.
        /// </summary>
        public Uri GetFullUri(string partialUri, params string[] args)
        {
            return BuildUri(
                mUrisToUse[0].RestBaseUri, partialUri, mRedirections, args);
        }

        public string GetPlasticCloudUriString(string partialUri)
        {
            return BuildUri(
                mUrisToUse[0].RestBaseUri, partialUri,
                mRedirections, Array.Empty<string>()).OriginalString;
        }

        /// <summary>
        /// Endpoints 2 to 4 are chosen by position, not by alias. A user file must therefore list
        /// them in the default order ('events', 'unityservices', 'unitycloud') and hold at least as
        /// many entries as the index used.
        /// </summary>
        public Uri GetEventsUri(string partialUri, params string[] args)
        {
            return BuildUri(mUrisToUse[2].RestBaseUri, partialUri, mRedirections, args);
        }

        public Uri GetUnityServicesUri(string partialUri, params string[] args)
        {
            return BuildUri(mUrisToUse[3].RestBaseUri, partialUri, mRedirections, args);
        }

        /// <summary>
        /// Returns the base URI's original text without combining a path.
        /// </summary>
        public string GetUnityServicesBaseUrl()
        {
            return mUrisToUse[3].RestBaseUri.OriginalString;
        }

        public string GetUnityCloudUriString(string partialUri)
        {
            return BuildUri(
                mUrisToUse[4].RestBaseUri, partialUri,
                mRedirections, Array.Empty<string>()).OriginalString;
        }

        /// <summary>
        /// Falls back to the first endpoint unless cloudServer names a cloud server; in that case
        /// the server's cloud alias picks the endpoint.
        /// </summary>
        public Uri GetFullUriForCloudServer(string cloudServer, string partialUri, params string[] args)
        {
            BuildPlasticServer plasticServerBuilder = new BuildPlasticServer();
            PlasticServer plasticServer = plasticServerBuilder.FromString(cloudServer);

            // the given repo is not a cloud repo, therefore we are building an
            // WebAPI URL referring to the "main" cloud
            if (plasticServer == null || !plasticServer.IsCloud)
                return GetFullUri(partialUri, args);

            return GetFullUriForCloudAlias(plasticServer.CloudAlias, partialUri, args);
        }

        public Uri GetFullUriForCloudAlias(string cloudAlias, string partialUri, params string[] args)
        {
            return BuildUri(
                FindBaseUriForCloudAlias(mUrisToUse, cloudAlias), partialUri, mRedirections, args);
        }

        public string GetDefaultCloudAlias()
        {
            return mUrisToUse[0].CloudAlias;
        }
    
        /// <summary>
        /// Each argument is escaped with Uri.EscapeDataString before formatting, so a '/' in a
        /// value becomes '%2F' instead of adding a path segment.
        /// </summary>
        static Uri BuildUri(
            Uri baseUri,
            string partialUri,
            Dictionary<Uri, Uri> redirections,
            params string[] args)
        {
            var escapedArgs = new string[args.Length];

            for (var i = 0; i < args.Length; i++)
            {
                escapedArgs[i] = Uri.EscapeDataString(args[i]);
            }

            // Once a redirections file has been read, even an empty one, every URI is built
            // through ApplyRedirection.
            if (redirections != null)
                return ApplyRedirection(baseUri, partialUri, redirections, escapedArgs);

            string uriString = string.Format(partialUri, escapedArgs);
            return new Uri(baseUri, uriString);
        }

        private static Uri ApplyRedirection(
            Uri baseUri, string partialUri, Dictionary<Uri, Uri> redirections,
            string[] requestParams)
        {
            // The lookup key is the base combined with the unformatted template. Redirection
            // entries are therefore written with their '{n}' placeholders, and arguments are
            // filled in only after the replacement is chosen.
            Uri originalUrl = new Uri(baseUri, partialUri);

            if (redirections.ContainsKey(originalUrl))
                originalUrl = redirections[originalUrl];

            // The result must be absolute. With no matching entry, the original template is
            // formatted instead.
            return new Uri(string.Format(originalUrl.OriginalString, requestParams),
                UriKind.Absolute);
        }

        /// <summary>
        /// Aliases are compared case-insensitively with the invariant culture, and the first match
        /// wins. An unknown alias is logged and mapped to the first endpoint.
        /// </summary>
        static Uri FindBaseUriForCloudAlias(List<EndpointUri> uris, string cloudAlias)
        {
            foreach (EndpointUri endpointUri in uris)
            {
                if (string.Compare(endpointUri.CloudAlias, cloudAlias, StringComparison.InvariantCultureIgnoreCase) == 0)
                    return endpointUri.RestBaseUri;
            }

            mLog.WarnFormat(
                "Didn't find a valid REST endpoint for cloud alias '{0}'. Defaulting to '{1}'",
                cloudAlias, uris[0].RestBaseUri);

            return uris[0].RestBaseUri;
        }

        /// <summary>
        /// A null list (no file, or a read error) and an empty one (only blank, comment or
        /// malformed lines) both fall back to defaultUris, logged at different levels.
        /// </summary>
        static List<EndpointUri> GetUrisToUse(
            string configFilePath, List<EndpointUri> defaultUris)
        {
            List<EndpointUri> uris = EndpointUri.ReadFromFile(configFilePath);

            if (uris == null)
            {
                mLog.DebugFormat(
                    "No user defined URIs in '{0}'. Will use default URIs.",
                    configFilePath);
                return defaultUris;
            }

            if (uris.Count == 0)
            {
                mLog.WarnFormat(
                    "User defined URIs using '{0}', but the file is empty or could not be parsed! Will use default URIs!",
                    configFilePath);
                return defaultUris;
            }

            return uris;
        }

        /// <summary>
        /// Reads 'from -&gt; to' lines, trimming each side and skipping blank, '//' and malformed
        /// lines. A repeated source keeps the last target. An invalid URI or a read error discards
        /// the whole table by returning null.
        /// </summary>
        static Dictionary<Uri, Uri> GetRedirections(string filePath)
        {
            if (!File.Exists(filePath))
                return null;

            Dictionary<Uri, Uri> redirections = new Dictionary<Uri, Uri>();
            try
            {
                using (FileStream fileStream = File.OpenRead(filePath))
                using (StreamReader sr = new StreamReader(fileStream))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (string.IsNullOrEmpty(line))
                            continue;

                        if (line.StartsWith("//"))
                            continue;

                        string[] split = line.Split(new string[]{ "->" },
                            StringSplitOptions.None);

                        if (split.Length != 2)
                        {
                            mLog.DebugFormat("Malformed line in redirections file: '{0}'", line);
                            continue;
                        }

                        Uri urlToRedirect = new Uri(split[0].Trim());
                        Uri redirectedUrl = new Uri(split[1].Trim());

                        redirections[urlToRedirect] = redirectedUrl;
                    }
                }

                return redirections;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Cannot read redirections specified at '{0}'. {1}", filePath, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// These aliases only label default entries; the getters above select those entries by
        /// index.
        /// </summary>
        const string EVENTS_ALIAS = "events";
        const string UNITY_SERVICES_ALIAS = "unityservices";
        const string UNITY_CLOUD_ALIAS = "unitycloud";

        const string USER_DEFINED_URIS_FILE = "webapi.conf";

        /// <summary>
        /// Order matters: index 0 is the default cloud, 1 can be reached only through alias lookup,
        /// and 2 to 4 back the events, services and 'unitycloud' getters.
        /// </summary>
        static readonly List<EndpointUri> DEFAULT_URIS = new List<EndpointUri>()
        {
            new EndpointUri("cloud", new Uri("https://www.plasticscm.com")),
            new EndpointUri("cloud.cn", new Uri("https://plastichub.unity.cn")),
            new EndpointUri(EVENTS_ALIAS, new Uri("https://putevents.plasticscm.com")),
            new EndpointUri(UNITY_SERVICES_ALIAS, new Uri("https://services.unity.com")),
            new EndpointUri(UNITY_CLOUD_ALIAS, new Uri("https://cloud.unity.com")),
        };

        /// <summary>
        /// Fixed at construction; neither the config file nor the redirections file is read again.
        /// </summary>
        readonly List<EndpointUri> mUrisToUse;
        readonly Dictionary<Uri, Uri> mRedirections;

        /// <summary>
        /// A single 'RestApi' logger shared by all instances and by the nested parser.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("RestApi");
    }
}
