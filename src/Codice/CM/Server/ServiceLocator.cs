/*
 * Hands out service objects either from the in-process service garage or as protocol proxies to a
 * remote server. For a local request it looks up the handler by name and, for eight known handler
 * names, wraps the server-side handler in a client-facing adapter. Otherwise it builds a client
 * transport and a proxy whose invoker sends the current call context's credentials. On an expired
 * token, the invoker renews the SEID once through a security-handler proxy that uses the same
 * invoker, then retries. Cloud organization servers are resolved to a host and port by a lazily
 * created resolver. That resolver checks a file-backed region cache first, then one of two web
 * APIs, and caches each successful answer.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.CloudRegion;
using Codice.CM.Interfaces;
using Codice.CM.Server.ExternalHandlerAdapters;

namespace Codice.CM.Server
{
    public static class ServiceLocator
    {
        /// <summary>
        /// Convenience overload for callers that do not care whether the service turned out to be
        /// remote.
        /// </summary>
        public static T GetServiceLocallyOrRemotely<T>(
            string server,
            string serviceName,
            ServiceGarage garage) where T : class
        {
            bool bIsRemote;
            return GetServiceLocallyOrRemotely<T>(
                server, serviceName, garage, out bIsRemote);
        }

        /// <summary>
        /// Tries the local garage first and falls back to a remote proxy. bIsRemote is set to true
        /// only when the proxy path is taken.
        /// </summary>
        public static T GetServiceLocallyOrRemotely<T>(
            string server,
            string serviceName,
            ServiceGarage garage,
            out bool bIsRemote) where T : class
        {
            T localServiceInstance = null;
            bIsRemote = false;

            // The local path needs both a garage and a server string that ServerSettings
            // identifies as this same server. Otherwise control goes straight to the remote path.
            if (garage != null
                && ServerSettings.Get().IsSameServer(server))
            {
                // The eight named handlers are stored as server-side interfaces and must be
                // wrapped in an adapter. The cast to T throws InvalidCastException if T is not the
                // adapter's client interface.
                switch(serviceName)
                {
                    case "BranchHandler":
                        IServerBranchHandler branchHandler =
                            (IServerBranchHandler)garage.FindExternalService(serviceName);

                        if (branchHandler != null)
                        {
                            IBranchHandler remote = new BranchHandlerServerAdapter(branchHandler);
                            return (T)remote;
                        }
                        // A handler missing from the garage falls through to the generic lookup
                        // below, which then returns null and leads to the remote path.
                        break;
                    case "ItemHandler":
                        IServerItemHandler itemHandler =
                            (IServerItemHandler)garage.FindExternalService(serviceName);

                        if (itemHandler != null)
                        {
                            IItemHandler remote = new ItemHandlerServerAdapter(itemHandler);
                            return (T)remote;
                        }
                        break;
                    case "RepositoryHandler":
                        IServerRepositoryHandler repositoryHandler =
                            (IServerRepositoryHandler)garage.FindExternalService(serviceName);

                        if (repositoryHandler != null)
                        {
                            IRepositoryHandler remote = new RepositoryHandlerServerAdapter(repositoryHandler);
                            return (T)remote;
                        }
                        break;
                    case "LockHandler":
                        IServerLockHandler lockHandler =
                            (IServerLockHandler)garage.FindExternalService(serviceName);

                        if (lockHandler != null)
                        {
                            ILockHandler remote = new LockHandlerServerAdapter(lockHandler);
                            return (T)remote;
                        }
                        break;
                    case "AttributeHandler":
                        IServerAttributeHandler attributeHandler =
                            (IServerAttributeHandler)garage.FindExternalService(serviceName);

                        if (attributeHandler != null)
                        {
                            IAttributeHandler remote = new AttributeHandlerServerAdapter(attributeHandler);
                            return (T)remote;
                        }
                        break;
                    case "MarkerHandler":
                        IServerMarkerHandler markerHandler =
                            (IServerMarkerHandler)garage.FindExternalService(serviceName);

                        if (markerHandler != null)
                        {
                            IMarkerHandler remote = new MarkerHandlerServerAdapter(markerHandler);
                            return (T)remote;
                        }
                        break;
                    case "SecurityHandler":
                        IServerSecurityHandler securityHandler =
                            (IServerSecurityHandler)garage.FindExternalService(serviceName);

                        if (securityHandler != null)
                        {
                            ISecurityHandler remote = new SecurityHandlerServerAdapter(securityHandler);
                            return (T)remote;
                        }
                        break;
                    case "InfoHandler":
                        IServerInfoHandler infoHandler =
                            (IServerInfoHandler)garage.FindExternalService(serviceName);

                        if (infoHandler != null)
                        {
                            IInfoHandler remote = new InfoHandlerServerAdapter(infoHandler);
                            return (T)remote;
                        }
                        break;
                }

                // Any other service name is returned as stored, cast directly to T. A null lookup
                // result stays null and triggers the remote fallback.
                localServiceInstance = (T)garage.FindExternalService(serviceName);
            }

            if (localServiceInstance != null)
                return localServiceInstance;

            // The same shared builder parses the server string here and in FromServerString.
            PlasticPipe.PlasticServer plasticServer = mBuildPlasticServer.FromString(server);

            bIsRemote = true;
            return GetRemoteService<T>(plasticServer);
        }

        public static T GetRemoteService<T>(PlasticPipe.PlasticServer server) where T : class
        {
            return CreatePlasticProtocolProxy<T>(server);
        }

        public static bool TryGetOrganizationRegion(
            PlasticPipe.PlasticServer server, SEID seid, out CloudOrganizationRegion region, out string error)
        {
            return GetResolveCloudServer().TryGetRegion(server, seid.Data, seid.Password, out region, out error);
        }

        public static PlasticPipe.BuildPlasticServer GetBuildPlasticServer()
        {
            return mBuildPlasticServer;
        }

        /// <summary>
        /// Each call builds a new ClientTransport. The SSL-support, call-context-support and
        /// cloud-resolver objects passed in are static and shared by all proxies.
        /// </summary>
        static T CreatePlasticProtocolProxy<T>(
            PlasticPipe.PlasticServer plasticServer) where T : class
        {
            // A shared buffer pool is supplied only when LZ4 is enabled in the server
            // configuration; otherwise null is passed.
            Codice.Utils.Buffers.FlexibleBufferPool bufferPool = ServerConf.Get().GetPlasticProtoEnableLz4() ?
                Codice.Utils.Buffers.FlexibleBufferPool.Shared : null;

            PlasticPipe.PlasticProtocol.Client.ClientTransport ct =
                PlasticPipe.PlasticProtocol.Client.ClientTransport.Create(
                    mSslSupportedByServer,
                    mCallContextMsgSupportByServer,
                    bufferPool,
                    ServerConf.Get().GetCheckSslCertificateRevocationList(),
                    new PlasticPipe.PlasticProtocol.Client.ClientTransport.ClientSideNegotiateActiveDirectory(),
                    ResolveNameToIp,
                    ServerConf.Get().GetSocketConnectTimeoutMillisec(),
                    GetResolveCloudServer(),
                    null);

            // Every proxy method goes through InvokeMethodWithCmCallContextCreds, so credentials
            // are read from the current call context at call time, not when the proxy is created.
            return PlasticPipe.PlasticProtocol.Client.Proxies.ProxyCreator.Create<T>(
                    plasticServer, new InvokeMethodWithCmCallContextCreds(ct));
        }


        /// <summary>
        /// Double-checked creation: the unlocked read serves the common case. The read inside the
        /// lock stops two threads from each building a resolver and loading the regions file twice.
        /// </summary>
        static ResolveCloudServer GetResolveCloudServer()
        {
            if (mResolveCloudServer != null)
                return mResolveCloudServer;

            lock(mLock)
            {
                if (mResolveCloudServer != null)
                    return mResolveCloudServer;

                mResolveCloudServer = new ResolveCloudServer(
                    System.IO.Path.Combine(ServerPath.GetConfigFolder(), "cloudregions.conf"));
                return mResolveCloudServer;
            }
        }

        /// <summary>
        /// Invoker that attaches the caller's credentials to every remote call and recovers once
        /// from an expired token.
        /// </summary>
        class InvokeMethodWithCmCallContextCreds :
            PlasticPipe.PlasticProtocol.Client.Proxies.IInvokeMethod
        {
            internal InvokeMethodWithCmCallContextCreds(
                PlasticPipe.PlasticProtocol.Client.ClientTransport ct)
            {
                mClientTransport = ct;
            }

            void PlasticPipe.PlasticProtocol.Client.Proxies.IInvokeMethod.Invoke(
                PlasticPipe.PlasticServer server,
                PlasticPipe.PlasticProtocol.Messages.PlasticMethods method,
                PlasticPipe.PlasticProtocol.Messages.INetworkMessage msg,
                PlasticPipe.PlasticProtocol.Messages.INetworkMessage response)
            {
                // Credentials are captured before the call so a retry can reuse the same user and
                // mode.
                Credentials credentials = CmCallContext.Current.GetCredentials();
                try
                {
                    mClientTransport.InvokeMethod(server, method, credentials, msg, response);
                }
                catch (CmTokenExpiredException ex)
                {
                    // A GetSeid call that itself fails with an expired token is rethrown. Renewing
                    // would call GetSeid again through this same invoker.
                    if (method == PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetSeid)
                        throw;

                    mLog.DebugFormat("Invoke remote method {0} on {1} failed with {2}. Will try to renew credentials.",
                        method, server.OriginalUrl, ex.Message);

                    SEID newSeid = null;
                    try
                    {
                        // The security proxy is built with this invoker, so the renewal request
                        // travels over the same transport with the old credentials.
                        newSeid = ((ISecurityHandler)new PlasticPipe.PlasticProtocol.Client.Proxies.SecurityHandlerProxy(server, this))
                            .GetSEID(credentials.User.Data, credentials.User.Password);
                    }
                    catch(Exception e)
                    {
                        mLog.DebugFormat("Error trying to renew credentials. {0}", e.Message);
                        // ignore
                    }

                    // Renewal failures are only logged. When no new SEID was obtained, the
                    // original token-expired exception is rethrown, not the renewal error.
                    if (newSeid == null)
                        throw;

                    Credentials newCredentials = new Credentials(newSeid, credentials.Mode);
                    // Only one retry is made. If it throws, the exception propagates and the call
                    // context keeps the old credentials.
                    mClientTransport.InvokeMethod(server, method, newCredentials, msg, response);
                    // The renewed credentials are stored only after the retry succeeds, so later
                    // calls in this context skip the renewal.
                    CmCallContext.Current.SetCredentials(newCredentials);
                }
            }

            ulong PlasticPipe.PlasticProtocol.Client.Proxies.IInvokeMethod.GetSentBytes()
            {
                return mClientTransport.GetSentBytes();
            }

            ulong PlasticPipe.PlasticProtocol.Client.Proxies.IInvokeMethod.GetRecvBytes()
            {
                return mClientTransport.GetRecvBytes();
            }

            private readonly PlasticPipe.PlasticProtocol.Client.ClientTransport mClientTransport;
        }

        /// <summary>
        /// Resolves a cloud organization to its regional server, backed by a cache persisted to the
        /// cloudregions.conf file in the config folder.
        /// </summary>
        class ResolveCloudServer :
          PlasticPipe.PlasticProtocol.Client.ClientTransport.IResolveCloudServer
        {
            internal ResolveCloudServer(string cloudRegionsConfFile)
            {
                mCache = new CloudOrganizationRegionCache(cloudRegionsConfFile);
            }

            /// <summary>
            /// Cache first, then a web API lookup. Only successful lookups are added to the cache
            /// and written to the file. error stays empty on a cache hit.
            /// </summary>
            internal bool TryGetRegion(
                PlasticPipe.PlasticServer server,
                string user,
                string passwd,
                out CloudOrganizationRegion region,
                out string error)
            {
                error = string.Empty;
                if (mCache.TryResolveFromCache(server, out region))
                    return true;

                if (FromApi(user, passwd, server, out region, out error))
                {
                    mCache.AddToCacheAndSaveToFile(region);
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Used by the client transport when it connects to a cloud server. The user and
            /// password come from the current call context. creds is always null.
            /// </summary>
            bool PlasticPipe.PlasticProtocol.Client.ClientTransport.IResolveCloudServer.TryResolve(
              PlasticPipe.PlasticServer server, out string host, out int port, out Credentials creds, out string error)
            {
                creds = null;

                CloudOrganizationRegion region;
                string user = CmCallContext.Current.GetUser().Data;
                string passwd = CmCallContext.Current.GetUser().Password;
                // On failure host is empty, port is -1, and error carries the API's message when
                // there is one.
                if (!TryGetRegion(server, user, passwd, out region, out error))
                {
                    host = string.Empty;
                    port = -1;
                    return false;
                }

                error = string.Empty;

                // The region's server string is parsed with the shared builder to get host and
                // port.
                FromServerString(region.Server, out host, out port);

                return true;
            }

            /// <summary>
            /// Drops the organization's cached region so that the next resolve queries the API
            /// again.
            /// </summary>
            void PlasticPipe.PlasticProtocol.Client.ClientTransport.IResolveCloudServer.OrganizationMigratedToNewLocation(
                PlasticPipe.PlasticServer cloudServer)
            {
                mCache.RemoveFromCacheAndSaveToFile(cloudServer);
            }

            static bool FromApi(
                string user,
                string passwd,
                PlasticPipe.PlasticServer plasticServer,
                out CloudOrganizationRegion region,
                out string error)
            {
                // The cloud alias is compared case-insensitively. Only this alias uses the region
                // endpoint; every other alias goes to the global organization-info lookup.
                if (plasticServer.CloudAlias.Equals(
                    "cloud.cn", StringComparison.OrdinalIgnoreCase))
                    return FromChinaApi(user, passwd, plasticServer, out region, out error);

                return FromGlobalApi(user, passwd, plasticServer, out region, out error);
            }

            static bool FromChinaApi(
                string user,
                string passwd,
                PlasticPipe.PlasticServer plasticServer,
                out CloudOrganizationRegion region,
                out string error)
            {
                region = null;
                error = string.Empty;

                Codice.Client.Common.WebApi.PlasticWebApiUris uris =
                    Codice.Client.Common.WebApi.PlasticWebApiUris.BuildDefault();

                Uri address = uris.GetFullUriForCloudAlias(
                    plasticServer.CloudAlias,
                    "/api/cloud/organizations/{0}/region",
                    plasticServer.Organization);

                // Request failures and non-success HTTP statuses surface as exceptions from
                // GetResponse; they are not returned as false.
                System.Net.HttpWebRequest request = System.Net.WebRequest.CreateHttp(address);
                request.Method = "GET";

                // Basic authentication over UTF-8 "user:password". The formatted text always
                // contains the colon, so the encoded value is never empty and the header is always
                // added.
                string authenticationInformation = Convert.ToBase64String(
                    System.Text.Encoding.UTF8.GetBytes(
                        string.Format("{0}:{1}", user, passwd)));

                if (!string.IsNullOrEmpty(authenticationInformation))
                    request.Headers.Add("Authorization", "Basic " + authenticationInformation);

                // Setting a zero content length sends the GET with no body.
                request.ContentLength = 0;

                using (System.Net.WebResponse response = request.GetResponse())
                {
                    using (System.IO.StreamReader reader =
                        new System.IO.StreamReader(response.GetResponseStream()))
                    {
                        string content = reader.ReadToEnd();

                        // An empty response body counts as a failed lookup with an empty error.
                        if (string.IsNullOrEmpty(content))
                            return false;

                        Common.WebApi.Responses.CloudOrganizationRegionResponse resolvedRegion =
                            Newtonsoft.Json.JsonConvert
                                .DeserializeObject<Common.WebApi.Responses.CloudOrganizationRegionResponse>(content);

                        // An error object in the JSON response makes the lookup fail, and its
                        // message becomes the error text.
                        if (resolvedRegion.Error != null)
                        {
                            error = resolvedRegion.Error.Message;
                            return false;
                        }

                        // The organization is keyed by the server's original URL, so later cache
                        // lookups find it.
                        region = new CloudOrganizationRegion
                        {
                            Organization = plasticServer.OriginalUrl,
                            Server = resolvedRegion.Server,
                            WebServer = resolvedRegion.WebServer,
                            Version = resolvedRegion.Version,
                            IsEncrypted = resolvedRegion.IsEncrypted
                        };
                    }
                }

                return true;
            }

            static bool FromGlobalApi(
                string user,
                string passwd,
                PlasticPipe.PlasticServer plasticServer,
                out CloudOrganizationRegion region,
                out string error)
            {
                region = null;

                Codice.CM.Common.WebApi.Responses.UnityOrganizationResponse unityOrganization;
                // On failure, TryGet supplies the error text directly. The shared static
                // HttpClient is reused across calls.
                if (!Codice.CM.Common.WebApi.GetOrganizationInfo.TryGet(
                    user,
                    passwd,
                    plasticServer.Organization,
                    Codice.Client.Common.WebApi.PlasticWebApiUris.BuildDefault().GetUnityServicesBaseUrl(),
                    mHttpClient,
                    out unityOrganization,
                    out error))
                {
                    return false;
                }

                region = new CloudOrganizationRegion
                {
                    Organization = plasticServer.OriginalUrl,
                    Server = unityOrganization.Region.PlasticUrl,
                    WebServer = unityOrganization.Region.HttpUrl,
                    Version = unityOrganization.Region.Version,
                    IsEncrypted = unityOrganization.IsEncrypted
                };

                return true;
            }


            static void FromServerString(string serverString, out string host, out int port)
            {
                PlasticPipe.PlasticServer regionPlasticServer =
                    mBuildPlasticServer.FromString(serverString);

                host = regionPlasticServer.Host;
                port = regionPlasticServer.Port;
            }

            /// <summary>
            /// One HttpClient is shared by all resolver instances instead of being created per
            /// request.
            /// </summary>
            private static readonly System.Net.Http.HttpClient mHttpClient = new System.Net.Http.HttpClient();
            private readonly CloudOrganizationRegionCache mCache;
        }

        /// <summary>
        /// Guards only the lazy creation of mResolveCloudServer.
        /// </summary>
        static object mLock = new object();
        static PlasticPipe.BuildPlasticServer mBuildPlasticServer =
            new PlasticPipe.BuildPlasticServer();
        static PlasticPipe.PlasticProtocol.Client.SslSupportedByServer
            mSslSupportedByServer = new PlasticPipe.PlasticProtocol.Client.SslSupportedByServer();
        static PlasticPipe.PlasticProtocol.Client.CallContextMsgSupportByServer
            mCallContextMsgSupportByServer = new PlasticPipe.PlasticProtocol.Client.CallContextMsgSupportByServer();

        /// <summary>
        /// Created on first use by GetResolveCloudServer. Until then the regions file is not read.
        /// </summary>
        static ResolveCloudServer mResolveCloudServer = null;

        /// <summary>
        /// Public and shared, so transports created here and elsewhere can use the same name
        /// resolver.
        /// </summary>
        public static readonly PlasticPipe.Client.DnsResolveNameToIp ResolveNameToIp =
            new PlasticPipe.Client.DnsResolveNameToIp();

        static readonly Codice.LogWrapper.ILog
            mLog = Codice.LogWrapper.LogManager.GetLogger("ServiceLocator");
    }
}
