/*
 * Brings the server process up and takes it down again. Init runs a fixed sequence: it sets the
 * temp path and multi-instance providers, loads components into the ServiceGarage, and sets up
 * organization stores and token authentication. It then builds the protocol stubs, starts the
 * socket servers and the optional subsystems (organization moving, DevOps, jobs, web server, Git
 * server), and finally registers a ConfigReloader activity that polls configuration files and
 * applies their changes. The running socket servers, allow list, deny list, stub list and
 * accept-loop parameters stay in fields so later network reloads can stop, retune or start
 * endpoints. CleanUp runs the asynchronous stops in parallel, waits for them, then stops the
 * remaining parts one after another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;

using CodiceApp.EventTracking;

using ClientConfig =Codice.Client.Common.ClientConfig;
using RepositorySpecResolverProvider = Codice.Client.Common.RepositorySpecResolverProvider;
using ChangesetGuidResolverProvider = Codice.Client.Common.ChangesetGuidResolverProvider;
using BranchResolver = Codice.Client.Common.BranchResolver;
using UserInfo = Codice.Client.Common.UserInfo;
using RepositoryInfo = Codice.CM.Common.RepositoryInfo;
using IServerRepositoryHandler = Codice.CM.Interfaces.IServerRepositoryHandler;
using IScheduledActivity = Codice.CM.Server.IScheduledActivity;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;

using PlasticPipe.PlasticProtocol.Server;
using PlasticPipe.PlasticProtocol.Server.Stubs;
using PlasticPipe.Client;
using PlasticPipe.Server;

using webadmin=global::WebAdmin.WebApi.Controllers.Authentication.Storage;
using wbCtrl=global::WebAdmin.WorkbenchApi.Controllers;

using Codice.GitRepo;
using static Codice.GitRepo.ValidateUser;
using Codice.GitRepo.Config;
using Codice.GitRepo.PlasticRepoImpl;
using static Codice.GitRepo.GitMappingsCalculator;

using Codice.CM.Server.Cloud;
using Codice.CM.Server.WebAdmin;
using Codice.CM.Server.Devops;
using Codice.CM.Server.AllowList;
using Codice.CM.Server.DenyAccess;
using Codice.CM.Server.Jobs;
using Codice.CM.Server.Shell;
using Codice.CM.Server.MergeRules;
using Codice.CM.Server.WatchDog;
using Codice.CM.Server.WebSockets;
using Codice.CM.Server.ReadOnly;
using Codice.CM.Server.Datadog;

using Codice.CM.Data;

using Codice.Utils;
using Codice.Utils.Buffers;

using static Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators.RepositoryTranslator;

using EndPoint = Codice.CM.Server.Configuration.NetworkConfiguration.EndPoint;
using SecurityManager.Tokens;
using System.Net.Sockets;
using PlasticPipe;
using Codice.CM.Server.Settings;
using Codice.CM.Server.VcsAccess;
using Codice.CM.Server.Locator;
using Codice.CM.Server.Lock;

namespace Codice.CM.Server
{
    /// <summary>
    /// Owns the long-lived subsystems started by Init. A field left null means its feature was not
    /// enabled or not reached, and CleanUp checks each such field before stopping it.
    /// mGitServerStartConfig and InitTime are static and shared by all instances.
    /// </summary>
    public class SystemRunner : ISystemRunner
    {
        /// <summary>
        /// Start-up overrides for the Git server. A port of -1, the default, or any value up to 0
        /// keeps the port from the Git server configuration, because MergeGitServerStartConfig only
        /// applies positive ports.
        /// </summary>
        internal class GitServerStartConfig
        {
            internal bool IsEnabled;
            internal int TcpPort = -1;
            internal int HttpPort = -1;
        }

        /// <summary>
        /// Tick count set by the caller before startup. Init subtracts it from
        /// Environment.TickCount to report the startup time in milliseconds in its final message.
        /// </summary>
        public static int InitTime { get; set; }

        /// <summary>
        /// Only stores the collaborators; nothing starts here. The alert channel is registered as a
        /// shared web service at once, so the web server can resolve it both when Init starts it
        /// and when ReloadWebServer restarts it.
        /// </summary>
        public SystemRunner(
            LoaderConfig config,
            bool bIsCloudEditionLocalServer,
            bool bIsALocalOnlyServerEdition,
            ITokenAuthControl ldapAuthControl,
            IDatalayerControl datalayerControl,
            ILicenseControl licenseControl,
            ProcessChannel watchdogChannel,
            IActiveAlertChannel activeAlertChannel)
        {
            mConfig = config;
            mbIsCloudEditionLocalServer = bIsCloudEditionLocalServer;
            mbIsALocalOnlyServerEdition = bIsALocalOnlyServerEdition;
            mAuthControl = ldapAuthControl;
            mDatalayerControl = datalayerControl;
            mLicenseControl = licenseControl;
            mWatchdogChannel = watchdogChannel;
            mActiveAlertChannel = activeAlertChannel;

            mSharedWebServices.Add(new ServiceDescriptor(
                typeof(IActiveAlertChannel),
                mActiveAlertChannel));
        }

        /// <summary>
        /// Builds the dispatch table for the network protocol. Each handler name is bound to the
        /// garage service of the same name, and all handlers share one organization-id adapter. The
        /// garage must already hold its services, which is why Init calls this only after
        /// RegisterServices. ForwardHandler is added only on multi-instance servers.
        /// </summary>
        public static StubList InitStubList(
            ServiceGarage garage, IGetOrganizationId getOrganizationId)
        {
            mLog.Debug("Starting network server");

            StubList stubList = new StubList();

            // Active Directory negotiation requested by the security handler goes through the
            // NegotiateStream adapter defined further down.
            stubList.SetNegotiateActiveDirectory(new ServerSideNegotiateActiveDirectory());

            PlasticPipeGetOrganizationId plasticPipeGetOrganizationId
                = new PlasticPipeGetOrganizationId(getOrganizationId);

            stubList.RegisterHandler(
                "RepositoryHandler",
                garage.FindExternalService("RepositoryHandler"),
                plasticPipeGetOrganizationId);

            stubList.RegisterHandler(
                "BranchHandler",
                garage.FindExternalService("BranchHandler"),
                plasticPipeGetOrganizationId);

            stubList.RegisterHandler(
                "MarkerHandler",
                garage.FindExternalService("MarkerHandler"),
                plasticPipeGetOrganizationId);

            stubList.RegisterHandler(
                "TriggerHandler",
                garage.FindExternalService("TriggerHandler"),
                plasticPipeGetOrganizationId);

            stubList.RegisterHandler(
                "LinkHandler",
                garage.FindExternalService("LinkHandler"),
                plasticPipeGetOrganizationId);

            stubList.RegisterHandler(
                "AttributeHandler",
                garage.FindExternalService("AttributeHandler"),
                plasticPipeGetOrganizationId);

            stubList.RegisterHandler(
                "LockHandler",
                garage.FindExternalService("LockHandler"),
                plasticPipeGetOrganizationId);

            stubList.RegisterHandler(
                "ReviewHandler",
                garage.FindExternalService("ReviewHandler"),
                plasticPipeGetOrganizationId);

            stubList.RegisterHandler(
                "InfoHandler",
                garage.FindExternalService("InfoHandler"),
                plasticPipeGetOrganizationId);

            stubList.RegisterHandler(
                "ItemHandler",
                garage.FindExternalService("ItemHandler"),
                plasticPipeGetOrganizationId);

            stubList.RegisterHandler(
                "SecurityHandler",
                garage.FindExternalService("SecurityHandler"),
                plasticPipeGetOrganizationId);

            stubList.RegisterHandler(
                "CacheHandler",
                garage.FindExternalService("CacheHandler"),
                plasticPipeGetOrganizationId);

            stubList.RegisterHandler(
                "ReplicationHandler",
                garage.FindExternalService("ReplicationHandler"),
                plasticPipeGetOrganizationId);

            stubList.RegisterHandler(
                "CloudWorkspaceHandler",
                garage.FindExternalService("CloudWorkspaceHandler"),
                plasticPipeGetOrganizationId);

            stubList.RegisterHandler(
                "SubscriptionHandler",
                garage.FindExternalService("SubscriptionHandler"),
                plasticPipeGetOrganizationId);

            if (ServerConf.Get().IsMultiInstanceServer())
            {
                stubList.RegisterHandler(
                    "ForwardHandler",
                    garage.FindExternalService("ForwardHandler"),
                    plasticPipeGetOrganizationId);
            }

            return stubList;
        }

        public void Init(bool bInitInSeparateThread, Action stopMainLoop)
        {
            TempPath.SetTempPathSetting(ServerConf.Get().GetTmpPath());

            // Multi-instance servers install the shared server id and the repository lock storage
            // before components load. They also register a cleaner of multi-instance operations,
            // which only runs once the scheduler is started further down.
            if (ServerConf.Get().IsMultiInstanceServer())
            {
                ServerId.SetProvider(new MultiInstanceServerId());
                TransactionManager.Get().SetRepositoryLockCacheBuilder(
                    new MultiInstanceRepositoryLockStorageBuilder());

                ActivityScheduler.Get().RegisterActivity(
                    new Codice.CM.Server.MultiIntanceRunningOperation.Cleaner(),
                    3600000, "Clean multi instance operations");
            }

            ClientConnectionPool.StartConnectionCollector();

            LoaderConfig loaderConfig = mConfig;

            ServiceGarage serviceGarage = ServiceGarage.Get();
            ComponentLoader componentLoader = new ComponentLoader();

            // Components must be loaded and handed to the garage before RegisterServices.
            // ServerSettings is initialized in between.
            componentLoader.Load(loaderConfig);

            mLog.Debug("Components loaded");

            ServerSettings.Get().Init();

            mLog.Debug("ServerSettings initialized");

            serviceGarage.SetServiceGarage(componentLoader.Components);

            serviceGarage.RegisterServices(loaderConfig, componentLoader.Components);

            Organizations organizations = Organizations.GetIfConfigured();

            // A server without organizations keeps its repositories in organization 0; its
            // storage is set up on the first start (CreateRepositoriesData does nothing later).
            if (organizations == null)
                Codice.CM.Data.RepositoryStoreFactory.Get().CreateRepositoriesData(0);

            // Each organization-aware store receives the same organizations object, which is null
            // on a server without organizations.
            StoreMergeRulesService.Initialize(organizations);

            StoreLockRulesService.Initialize(organizations);

            StoreOrganizationSettingsService.Initialize(organizations);

            OrganizationChecker.Initialize(organizations);

            VcsAccessService.Initialize(ServerConf.Get().GetVcsAccessSettings());

            // Stays null when the working mode does not use tokens, and is passed to Configure as
            // null.
            string tokenPrivateKey = null;
            // ValidateTokenPrivateKey may throw on a cloud server with no key, or generate and
            // save a key for the other token modes. The JWKS cache is built only when a JWKS URL
            // is configured, and a refresh activity is registered for it. Otherwise
            // mUnityJwksCache stays null and is passed on as null.
            if (AreTokensSupported(ServerConf.Get().GetSEIDWorkingMode(), ServerConf.Get().IsCloud2()))
            {
                ValidateTokenPrivateKey();
                tokenPrivateKey = ServerConf.Get().GetTokenPrivateKey();

                UnityTokenSettings unitySettings = ServerConf.Get().GetUnityTokenSettings();
                if (unitySettings != null && !string.IsNullOrEmpty(unitySettings.JwksUrl))
                {
                    mUnityJwksCache = BuildUnityJsonWebKeySetCache.Build(unitySettings);
                    RefreshUnityJsonWebKeySetCache.Register(unitySettings, mUnityJwksCache);
                }
            }

            // Initialized before Configure because Configure receives both the primary and the
            // secondary web admin secret.
            webadmin.SecretToken.Initialize();

            mAuthControl.Configure(
                tokenPrivateKey,
                ServerConf.Get().GetSecondaryTokenPrivateKey(),
                webadmin.SecretToken.Get(),
                webadmin.SecretToken.GetSecondary(),
                ServerConf.Get().GetRevokedTokenPrivateKeys(),
                ServerConf.Get().GetTokenExpiration(),
                mUnityJwksCache,
                ParseCommaSeparatedSetting.Parse(ServerConf.Get().GetUnityTokenSettings()?.ValidIssuers));

            // With bInitInSeparateThread, InitServices and the scheduler start run on a
            // thread-pool thread, so Init goes on opening listeners while services may still be
            // initializing. Otherwise both finish before the network is set up. On either path the
            // scheduler starts only after InitServices returns.
            if (bInitInSeparateThread)
                ThreadPool.QueueUserWorkItem(
                    new WaitCallback(InitServicesThread),
                    serviceGarage);
            else
            {
                serviceGarage.InitServices();
                ActivityScheduler.Get().Start();
            }

            CallLog.RegisterTransferredBytesLogger(
                new TransferredBytesUsageLogger(IgnoreTraffic.IgnoreTrafficLog.Build()));

            StartConnectionCollectorIfNeeded();

            SerializedTreeChangedNode.SetNodeCreator(new ServerTreeNodeCreator());
            mStubList = InitStubList(serviceGarage, Organizations.GetIfConfigured());

            // Organization-aware servers keep the allow-list rules and the denied-users file in
            // the cloud config folder; other servers keep them in the server config folder.
            string basePath = organizations == null ?
                ServerPath.GetConfigFolder() :
                Codice.CM.Server.Cloud.CloudConfigFolder.GetCloudConfigFolder();

            StoreNetworkAllowList storeNetworkAllowList = new StoreNetworkAllowList(
                basePath,
                organizations,
                LockPerOrganization.Build("networkallowlistrules"));

            Codice.CM.Server.AllowList.StoreNetworkAllowListService.Initialize(storeNetworkAllowList);

            // The allow list and the deny list are held in fields so that every socket server gets
            // them, both those started here and those ReloadNetworkConf starts later.
            mNetworkAllowList = new NetworkAllowList(
                organizations,
                storeNetworkAllowList,
                60);

            mDenyAccessToUser = new DenyAccessToUser(
                Path.Combine(basePath, "deniedusers.conf"),
                60);

            // One AcceptLoopParams instance is shared by all accept loops, including endpoints
            // started on reload, so each of them carries stopMainLoop.
            mAcceptLoopParams = new AcceptLoopParams(stopMainLoop);

            // A local-only edition listens on a single plain TCP endpoint at loopback port 8084
            // and ignores the network config. The endpoint is recorded in
            // mRunningSocketBasedServers so the shell reader and StopNetwork see it like any
            // configured server. The watchdog readers are not started on this path.
            if (mbIsALocalOnlyServerEdition)
            {
                IPlasticProtocolServer server = new ServerBasedOnTcpSocket(
                    mStubList,
                    FlexibleBufferPool.Shared,
                    mNetworkAllowList,
                    mDenyAccessToUser,
                    new IPEndPoint(IPAddress.Loopback, 8084),
                    new SocketSettings(),
                    true,
                    false,
                    mAcceptLoopParams);

                server.Start();

                mRunningSocketBasedServers.Add(new RunningSocketBasedServer(
                    new EndPoint
                    {
                        Type = EndPoint.TransportType.Tcp,
                        Port = 8084,
                        BindTo = IPAddress.Loopback.ToString(),
                        Security = EndPoint.SecurityType.None
                    },
                    server));

                SecurityManager.SecurityFactory.SetAsLocalOnlyServerEdition();

                UserCreationControl.SetAsLocalOnlyServerEdition();

                mLog.Info("Server listening locally only");
            }
            else
            {
                // Other editions start every endpoint from the network config file and the
                // configured ports, then publish the resulting port numbers to ServerConf. The
                // returned list replaces the initial empty one before the shell reader and the
                // config reloader receive it, so they all share this instance.
                mRunningSocketBasedServers = StartPlasticProtocolServer.Start(
                    mStubList,
                    ServerConf.Get().NetworkConfigFile,
                    ServerConf.Get().Port,
                    ServerConf.Get().SslPort,
                    ServerConf.Get().UdtPort,
                    ServerConf.Get().SudtPort,
                    mNetworkAllowList,
                    mDenyAccessToUser,
                    mAcceptLoopParams);

                InitPortsWithoutRemoting(mRunningSocketBasedServers);

                mReadWatchDogCommands.Start(
                    stopMainLoop,
                    mWatchdogChannel,
                    mActiveAlertChannel.CreateTopic("Lifecycle"));

                mAlertWatchDogAboutProblems.Start(
                    mWatchdogChannel,
                    mActiveAlertChannel.CreateTopic("Health"));

                // Forwarding is bound to the plain port number. This dereferences Port, so a
                // multi-instance server needs a plain port configured.
                if (ServerConf.Get().IsMultiInstanceServer())
                {
                    ServiceGarage.Get().InitMultiInstanceForwarding(
                        ServerConf.Get().Port.Number);
                }
            }

            // The shell channel is keyed by this process id. It receives the same list instance
            // that network reloads change in place.
            mReadShellCommands.Start(
                new ShellChannel.ChannelId(Process.GetCurrentProcess().Id.ToString()),
                mRunningSocketBasedServers,
                stopMainLoop);

            ReplaceOldRemotingConfParamsWithServerConf();

            // Usage monitoring and organization moving run only on cloud servers that have
            // organizations. The monitor is kept in a field so CleanUp can flush and stop it.
            if (ServerConf.Get().IsCloud2() && organizations != null)
            {
                OrganizationUsageMonitor monitor = OrganizationUsageMonitor.StartNew(
                    organizations,
                    organizations,
                    organizations,
                    ServerConf.Get().GetCloudUsageUpdateFrequencyTimeSpan(),
                    ServerConf.Get().GetCloudActivityRetentionDays());

                OrganizationUsageMonitorService.Set(monitor);
                mOrganizationUsageMonitor = monitor;
            
                MoveOrganizationsSettings moveSettings = ServerConf.Get().GetMoveOrganizationsSettings();
            
                // When moving is enabled, its outgoing and incoming endpoints are added to the
                // shared web services before the web server starts. When it is disabled,
                // mOrganizationMoving stays null and CleanUp skips it.
                if(moveSettings.Enabled)
                {
                    mOrganizationMoving = Cloud.OrganizationMoving.OrganizationMoving.Build(
                        ServerConf.Get(),
                        organizations,
                        mActiveAlertChannel.CreateTopic("Organization Moving"));

                    mSharedWebServices.Add(new ServiceDescriptor(
                        typeof(Codice.CM.Server.Cloud.OrganizationMoving.OutgoingOrganization),
                        mOrganizationMoving.OutgoingOrganization));

                    mSharedWebServices.Add(new ServiceDescriptor(
                        typeof(Codice.CM.Server.Cloud.OrganizationMoving.IncomingOrganization),
                        mOrganizationMoving.IncomingOrganization));

                    mOrganizationMoving.OutgoingOrganizationService.Start(
                        moveSettings.MoveOutMetadataDegreeOfParalellism);
                    mOrganizationMoving.IncomingOrganizationService.Start(
                        moveSettings.MoveInMetadataDegreeOfParallelism,
                        moveSettings.MoveInDataDegreeOfParallelism);
                }
                else
                {
                    mLog.Info("Organization moving is disabled. The moving services won't start.");
                }
            }

            OrganizationReadOnlyMode.Initialize(
                mActiveAlertChannel.CreateTopic("Organization readonly mode"));

            if (ServerConf.Get().GetEnableDatadogApm())
            {
                DatadogApm.Enable();
            }

            // The returned scheduler is asked to send pending events during CleanUp, which allows
            // for it being null.
            mEventSenderScheduler = Codice.CM.Server.EventTracking.Configure(
                ServerConf.Get().IsCloud2(),
                mbIsCloudEditionLocalServer,
                ServerConf.Get().GetTmpPath(),
                ServerConf.Get().GetEventTrackingSendingInterval());

            // Creates a websocket server, trigger and plug registries and a process restarter,
            // then chooses between cloud instance-based and local process-based implementations
            // according to EnableCloudDevOps. The same flag is passed to StartDevopsPlugService
            // and StarDevopsMergebotService, so the plug lookup, the mergebot trigger and both
            // services always use the same mode.
            if(ServerConf.Get().EnableDevOps())
            {
                TriggersRegistry triggers = new TriggersRegistry();
                PlugsRegistryPerOrganization plugs = new PlugsRegistryPerOrganization();
                ClientProcessRestarter restarter = new ClientProcessRestarter();
                RequestResponse requestResponse = new RequestResponse();

                PlasticWebSocketServer webSocketServer = new PlasticWebSocketServer(
                    triggers, plugs, restarter, requestResponse);

                serviceGarage.InitWebSocketServer(webSocketServer);

                PlugInstancesPerOrganization plugInstances = new PlugInstancesPerOrganization();

                bool useCloudDevops = ServerConf.Get().EnableCloudDevOps();

                IGetPlugServicesForOrganization getPlugServices = useCloudDevops ?
                    new GetPlugServicesForOrganization.ForInstanceWithExternalPlugs(
                        plugInstances, plugs, requestResponse, webSocketServer) :
                    new GetPlugServicesForOrganization.ForProcess(
                        plugs, restarter, requestResponse, webSocketServer);
                
                serviceGarage.InitGetPlugServicesForOrganization(getPlugServices);

                MergebotInstances mergebotInstances = new MergebotInstances(getPlugServices);

                serviceGarage.InitMergebotTriggerService(
                    useCloudDevops ?
                        new Codice.CM.Server.Devops.MergebotTriggerInstanceService(
                            mergebotInstances) :
                        new Codice.CM.Server.WebSockets.MergebotTriggerWebsocketService(
                            triggers, restarter, webSocketServer));

                string devopsPath = DevopsStoragePath.Get();

                // Stops lost running clients recorded under the DevOps storage path before the new
                // plug and mergebot services start.
                Codice.CM.Server.Devops.LostRunningClients.Stop(devopsPath);

        #pragma warning disable 612,618
                string webSocketServerUrl = string.Format("ws://localhost:{0}/plug",
                    ServerConf.Get().GetWebAdminToolPort());
        #pragma warning restore 612,618

                mDevopsPlugService = StartDevopsPlugService(
                    devopsPath, webSocketServerUrl, plugInstances, useCloudDevops);

                serviceGarage.InitDevopsPlugService(mDevopsPlugService);

                // we need to know if the plug service was stopped to restart plugs in the process
                restarter.SetDevopsPlugService(mDevopsPlugService);

                mDevopsMergebotService = StarDevopsMergebotService(
                    devopsPath, webSocketServerUrl, mergebotInstances, useCloudDevops);

                serviceGarage.InitDevopsMergebotService(mDevopsMergebotService);

                // we need to know if the mergebot service was stopped to restart plugs in the process
                restarter.SetDevopsMergebotService(mDevopsMergebotService);
            }

            // All workbench jobs share one ExecuteJob limited by the configured concurrency. The
            // queue is published through JobService and stopped again in CleanUp.
            if (ServerConf.Get().AreWorkbenchesEnabled())
            {
                var runJob = new ExecuteJob(ServerConf.Get().GetMaxConcurrentJobs());

                wbCtrl.RegisterWorkbenchJobs.Register(runJob);

                mJobQueue = JobQueue.StartNew(
                    JobQueryFactory.Get().GetJobQueuePath(),
                    runJob,
                    new GetRunningInstances(),
                    mActiveAlertChannel.CreateTopic("Jobs"));

                JobService.Set(mJobQueue);
            }

            // Started on every edition, with its own cleanup frequency and retention; CleanUp
            // stops it.
            mAutoCleanupFileToUploadData = AutoCleanupFileToUploadData.StartNew(
                ServerConf.Get().GetFileToUploadDataCleanupFrequencyTimeSpan(),
                ServerConf.Get().GetFileToUploadDataCleanupRetentionTimeSpan());

            if (ServerConf.Get().EnableHoundDogThread())
            {
                mHoundDogThread = HoundDogThread.Start();
            }

            // The title is used only in the startup message at the end of Init.
            var attribute = (AssemblyTitleAttribute)System.Attribute.GetCustomAttribute(
                Assembly.GetExecutingAssembly(),
                typeof(AssemblyTitleAttribute));

            if (!mbIsALocalOnlyServerEdition)
            {
                StartDiscoveryService();
            }

            // Init fails here when neither the plain nor the SSL port is set, but only after
            // listeners and most subsystems are already running. The message names the network
            // config file, falling back to the default path when none is set.
            if (ServerConf.Get().Port == null && ServerConf.Get().SslPort == null)
            {
                mLog.Error("Server ports are not configured.");
                string networkConfigFile = ServerConf.Get().NetworkConfigFile ?? ConfigFiles.DefaultNetworkConfigFile;
                throw new Exception($"Server ports are not configured. Run 'plasticd configure' to fix it.{Environment.NewLine}Alternatively, edit '{networkConfigFile}'.");
            }

            // The plain port is preferred: with Port null and SslPort 8088 the value is 8088. It
            // feeds the in-process client used by the web UI and the Git xlink translator.
            int localPortNumber = ServerConf.Get().Port != null
                ? ServerConf.Get().Port.Number
                : ServerConf.Get().SslPort.Number;

            InitClientCodeToBeUsedFromServerForWebUI(localPortNumber);

            // The web server object is always created so ReloadWebServer has an instance to start
            // later, but it is only started here outside the local-only edition.
            mWebServer = new WebServer();
            if (!mbIsALocalOnlyServerEdition)
            {
                mWebServer.Start(
                    ServerConf.Get(),
                    WebServer.GetDefaultWebAdminContentRootDirPath(),
                    organizations != null,
                    mSharedWebServices);
            }

            // Config files are not watched on multi-instance servers, so mConfigReloader stays
            // null there.
            if (!ServerConf.Get().IsMultiInstanceServer())
            {
                ReloadConfigurationWhenChanged();
            }
            
            // Runs only when EnableGitServerFeature was called before Init and the Git server
            // configuration is enabled. The repository, query, changeset walk, translator and
            // partial tree helpers created here are shared by the Git server and its background
            // mapping runner.
            if (IsGitServerEnabled())
            {
                IGitRepoRepositories plasticReposRepositories = new GitRepoRepositories();
                IGitRepoFindQuery plasticReposFindQuery = new GitRepoFindQuery();
                IGitRepoCalculateChangesetWalk plasticCalculateChangesetWalk =
                    new GitRepoCalculateChangesetWalk();

                IPlasticOperationsBuilder plasticOperationsBuilder = new RepositoryTranslatorOperationsBuilder();

                IGetPartialChangesetTree getPartialChangesetTree = 
                    new GetPartialChangesetTree();

                IValidate validateUserForGitServerForWorkingMode =
                    new ValidateUserForGitServer();

                InitGitServer(
                    mGitServerStartConfig,
                    localPortNumber,
                    validateUserForGitServerForWorkingMode,
                    plasticReposRepositories,
                    plasticReposFindQuery,
                    plasticCalculateChangesetWalk,
                    plasticOperationsBuilder,
                    getPartialChangesetTree);
            }

            // Write this directly to the console for when an error occurs before the logger is initializet in Program.cs
            string message = string.Format(
                "{0} daemon up. {1} {2} ms startup time",
                attribute.Title,
                Assembly.GetExecutingAssembly().GetName().Version,
                Environment.TickCount - InitTime);

            mLog.Info(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// Builds one ConfigReloader with one ReloadWebServer shared by every watcher, so their
        /// stop and restart requests are combined and applied once per pass. The server config
        /// baseline comes from Cloner.Clone of the current data, and it is compared against the
        /// file on later passes. Network config is watched only outside the local-only edition,
        /// matching the listeners Init started. The reloader is registered with the scheduler with
        /// 2000 as its period argument.
        /// </summary>
        void ReloadConfigurationWhenChanged()
        {
            mConfigReloader = new ConfigReloader(
                this,
                new ReloadWebServer(mWebServer, mSharedWebServices));

            mConfigReloader.WatchServerConf(
                ConfigFiles.DefaultServerConfigFile,
                Codice.CM.Server.ServerConfigDataReflection.Cloner.Clone(ServerConf.Get().GetServerConfigData()),
                mAuthControl);

            mConfigReloader.WatchStorageConf(
                ServerConf.Get().GetFsConfFilePath(),
                mDatalayerControl);

            mConfigReloader.WatchLicenseFile(
                Path.Combine(ServerPath.Get(), "plasticd.lic"),
                Path.Combine(ServerPath.Get(), "plasticd.token.lic"),
                mLicenseControl);

            if (!mbIsALocalOnlyServerEdition)
            {
                mConfigReloader.WatchNetworkConf(
                    ServerConf.Get().NetworkConfigFile, mRunningSocketBasedServers);
            }

            ActivityScheduler.Get().RegisterActivity(
                mConfigReloader, 2000, "Reload config files");
        }

        internal static GitServerStartConfig GetGitServerStartConfig()
        {
            return mGitServerStartConfig;
        }

        /// <summary>
        /// The start-up flag and the Git server configuration must both be on.
        /// </summary>
        internal static Boolean IsGitServerEnabled()
        {
            return mGitServerStartConfig.IsEnabled && GitServerConf.IsEnabled();
        }

        /// <summary>
        /// Does nothing when discovery is disabled in ServerConf. ReloadServerConf also calls it
        /// when that setting changes.
        /// </summary>
        internal void StartDiscoveryService()
        {
            if (!ServerConf.Get().EnableDiscoveryService())
                return;

            mAutoDiscoveryService = new AutoDiscoveryService(
                CmCallContext.GetCommonTypesVersion());

            mAutoDiscoveryService.Start();
        }

        /// <summary>
        /// Returns early when no discovery service is running, so CleanUp and ReloadServerConf can
        /// call it without checking first. The elapsed time is logged only when a service was
        /// actually stopped.
        /// </summary>
        internal void StopDiscoveryService()
        {
            int iTick = Environment.TickCount;

            if (mAutoDiscoveryService == null)
                return;

            mAutoDiscoveryService.Stop();
            mAutoDiscoveryService = null;

            mLog.DebugFormat("Discovery service stopped in {0} ms",
                Environment.TickCount - iTick);
        }

        /// <summary>
        /// When leave-connections-open is enabled, no collector starts and idle connections stay
        /// open. Otherwise the configured timeouts and frequency are logged and then passed to the
        /// collector, which CleanUp stops again.
        /// </summary>
        static void StartConnectionCollectorIfNeeded()
        {
            if (ServerConf.Get().EnableLeaveConnectionsOpen())
            {
                mLog.InfoFormat("Connection collector is not enabled. " +
                    "Connections will not be closed");

                return;
            }

            ConnectionCollectorSettings collectorSettings = ServerConf.Get().GetConnectionCollectorSettings();

            TimeSpan abandonedPeriod = ServerConf.Get().GetConnectionCollectorConnectionAbandonedTimeout();

            mLog.InfoFormat(
                "Connection collector enabled. Connections will be closed after timeouts. " +
                "WaititingInBeginReceiveTimeoutMsec: {0}, ProcessingSslAuthTimeoutMsec: {1}, UnusedTimeoutMsec: {2}, AbandonedTimeout: {3}, " +
                "CollectionFrequency: {4}",
                collectorSettings.ConnectionWaitingInBeginReceiveTimeoutMsec,
                collectorSettings.ConnectionProcessingSslAuthTimeoutMsec,
                collectorSettings.ConnectionUnusedTimeoutMsec,
                abandonedPeriod,
                collectorSettings.ConnectionCollectorFrequencyMsec);

            ConnectionFromClientList.StartCollector(
                collectorSettings.ConnectionWaitingInBeginReceiveTimeoutMsec,
                collectorSettings.ConnectionProcessingSslAuthTimeoutMsec,
                collectorSettings.ConnectionUnusedTimeoutMsec,
                abandonedPeriod,
                collectorSettings.ConnectionCollectorFrequencyMsec);
        }

        /// <summary>
        /// Cloud mode returns an instance-based plug service configured with an operations
        /// throttle, the parsed allowed internal networks and a maximum response size. Otherwise it
        /// returns a process-based service that connects to the websocket URL.
        /// </summary>
        static IDevopsPlugService StartDevopsPlugService(
            string devopsPath,
            string webSocketServer,
            PlugInstancesPerOrganization plugInstances,
            bool bUseCloudDevops)
        {
            if (bUseCloudDevops)
            {
                return PlugInstanceService.Init(
                    devopsPath,
                    plugInstances,
                    ServerConf.Get().GetCloudDevOpsPlugOperationsThrottle(),
                    Net.AllowedInternalNetworks.Parse(ServerConf.Get().GetCloudDevOpsAllowedInternalNetworks()),
                    ServerConf.Get().GetCloudDevOpsPlugMaxResponseSizeInBytes());
            }

            return PlugProcessService.Init(
                devopsPath,
                webSocketServer);
        }

        /// <summary>
        /// Same split as StartDevopsPlugService. In cloud mode the repository operations throttle
        /// is applied. The process-based mergebot also gets a web admin base URL built from the
        /// obsolete port getter.
        /// </summary>
        static IDevopsMergebotService StarDevopsMergebotService(
            string devopsPath,
            string webSocketServer,
            MergebotInstances mergebotInstances,
            bool bUseCloudDevops)
        {
            if (bUseCloudDevops)
            {
                return MergebotInstanceService.Init(
                    devopsPath,
                    mergebotInstances,
                    ServerConf.Get().GetCloudDevOpsRepositoryOperationsThrottle());
            }

            return MergebotProcessService.Init(
                devopsPath,
                webSocketServer,
#pragma warning disable 612,618
                "http://localhost:" + ServerConf.Get().GetWebAdminToolPort().ToString());
#pragma warning restore 612,618
        }

        /// <summary>
        /// Overrides the ports of the Git server configuration with positive start-up ports and
        /// leaves the others alone, changing and returning the same object. Example: TcpPort -1 and
        /// HttpPort 8080 keep the configured TCP port and set the HTTP port to 8080. A null
        /// configuration gives null.
        /// </summary>
        internal static GitServerConfData MergeGitServerStartConfig(
            GitServerConfData gitServerConfData,
            GitServerStartConfig startConfig)
        {
            if (gitServerConfData == null)
                return null;

            if(startConfig.TcpPort > 0)
            {
                gitServerConfData.TcpPort = startConfig.TcpPort;
            }

            if(startConfig.HttpPort > 0)
            {
                gitServerConfData.HttpPort = startConfig.HttpPort;
            }

            return gitServerConfData;
        }

        /// <summary>
        /// Initializes the Git repo server with the working mode and helpers, applies the start-up
        /// port overrides, sets the storage folder and diff size limit, then starts whichever of
        /// the TCP and HTTP listeners are enabled. The xlink translator gets the server name, the
        /// local protocol port and one Git port: the TCP port when TCP is enabled, otherwise the
        /// HTTP port. The mapping runner starts last.
        /// </summary>
        static void InitGitServer(
            GitServerStartConfig gitServerStartConfig,
            int localPortNumber,
            IValidate validateUser,
            IGitRepoRepositories repositories,
            IGitRepoFindQuery findQuery,
            IGitRepoCalculateChangesetWalk calculateChangesetWalk,
            IPlasticOperationsBuilder repositoryTranslatorOperationsBuilder,
            IGetPartialChangesetTree getPartialChangesetTree)
        {
            Codice.GitRepo.Server.Init(
                ServerConf.Get().GetSEIDWorkingMode(),
                validateUser,
                repositories,
                findQuery,
                calculateChangesetWalk,
                repositoryTranslatorOperationsBuilder);

            GitServerConfData gitServerConf = MergeGitServerStartConfig(
                GitServerConf.GetConfiguration(),
                gitServerStartConfig);

            Codice.GitRepo.Server.InitStorageFolder(gitServerConf.StorageBaseDirectory);
            Codice.GitRepo.Server.InitDiffOptions(gitServerConf.TxtMatchingMaxSizeInBytes);

            if (gitServerConf.IsTcpProtocolEnabled())
                GitTcpServer.Start(gitServerConf.TcpPort);

            if (gitServerConf.IsHttpProtocolEnabled())
                GitHttpServer.Start(gitServerConf.HttpPort);

            GitServerXlinkTranslator.Initialize(
                ServerConf.Get().GetServerName(),
                localPortNumber,
                gitServerConf.IsTcpProtocolEnabled(),
                gitServerConf.IsTcpProtocolEnabled() ? gitServerConf.TcpPort : gitServerConf.HttpPort);

            GitMappingsBackgroundRunner.Start(
                gitServerConf.MappingInterval,
                gitServerConf.MappingCsetsLimitBeforeDumping,
                gitServerConf.BranchesToForceMap,
                repositories,
                findQuery,
                calculateChangesetWalk,
                repositoryTranslatorOperationsBuilder,
                getPartialChangesetTree);
        }

        /// <summary>
        /// Prepares client-side code to run inside the server for the web UI. It uses the everybody
        /// SEID, targets localhost on the local protocol port, and resolves repositories, changeset
        /// GUIDs and branches through server-side handlers. RepositoryHandler must already be
        /// registered in the garage.
        /// </summary>
        void InitClientCodeToBeUsedFromServerForWebUI(int localPortNumber)
        {
            UserInfo.Initialize(SEIDConsts.EVERYBODY_SEID);

            ClientConfig.InitForWebUI(
                "localhost:" + localPortNumber.ToString(),
                ServerConf.Get().GetSEIDWorkingMode());

            RepositorySpecResolverProvider.Set(
                new ServerRepositorySpecResolver(
                    ServiceGarage.Get().FindExternalService("RepositoryHandler")
                        as IServerRepositoryHandler));

            ChangesetGuidResolverProvider.Set(
                new Codice.Client.Common.CachedChangesetGuidResolver(
                    new Codice.Client.Common.ChangesetGuidResolver(
                        new ServerItemHandlerProvider())));

            BranchResolver.SetBranchHandlerProvider(
                new ServerBranchHandlerProvider());
        }

        /// <summary>
        /// Starts the asynchronous stops first so they run in parallel: scheduler, web server,
        /// organization moving and job queue. While those run, outstanding stats are published and
        /// usage is flushed. It then waits for all of them before stopping readers, DevOps
        /// services, collectors and network listeners. The scheduler stop has finished before
        /// StopNetwork walks the running servers.
        /// </summary>
        public void CleanUp()
        {
            int iTick = Environment.TickCount;

            mLog.Debug("Going to cleanup");

            List<Task> disposeTasks = new List<Task>();

            disposeTasks.Add(ActivityScheduler.Get().StopAsync());

            if(mWebServer != null)
            {
                mLog.Info("Going to dispose WebServer");
                disposeTasks.Add(mWebServer.ShutdownAsync());
            }

            if(mOrganizationMoving != null)
            {
                mLog.Info("Going to stop OutgoingOrganizationService");
                disposeTasks.Add(mOrganizationMoving.OutgoingOrganizationService.StopAsync());

                disposeTasks.Add(mOrganizationMoving.IncomingOrganizationService.StopAsync());
            }

            if(mJobQueue != null)
            {
                mLog.Info("Going to dispose JobQueue");
                disposeTasks.Add(mJobQueue.StopAsync());
            }

            // publish all stats outstanding before stopping services that add them (ie. organization move agents)
            ServerStatsActivity serverStatsActivity = new ServerStatsActivity();
            ((IScheduledActivity)serverStatsActivity).Execute(CancellationToken.None);

            if(mOrganizationUsageMonitor != null)
            {
                mOrganizationUsageMonitor.FlushUsage();
            }

            // Blocks until every asynchronous stop finishes. An exception from any of them
            // propagates and skips the remaining steps.
            Task.WhenAll(disposeTasks).GetAwaiter().GetResult();

            mReadWatchDogCommands.Stop();
            mReadShellCommands.Stop();
            mAlertWatchDogAboutProblems.Stop();

            if (mDevopsMergebotService != null)
            {
                mLog.Info("Going to dispose mergebot service");
                mDevopsMergebotService.StopService();
            }

            if (mDevopsPlugService != null)
            {
                mLog.Info("Going to dispose plugs service");
                mDevopsPlugService.StopService();
            }

            if (mAutoCleanupFileToUploadData != null)
                mAutoCleanupFileToUploadData.Stop();

            if (mHoundDogThread != null)
                mHoundDogThread.Stop();

            ConnectionFromClientList.StopCollector();

            StopNetwork(mRunningSocketBasedServers);

            if(mEventSenderScheduler != null)
            {
                mEventSenderScheduler.EndAndSendEvents();
            }

            // Usage was flushed before the wait; the monitor is only stopped after the network is
            // down.
            if (mOrganizationUsageMonitor != null) 
            {
                mOrganizationUsageMonitor.Stop();
            }

            // The garage, settings and status are shut down after the services and listeners that
            // use them have stopped.
            ServiceGarage.Shutdown();

            ServerSettings.Shutdown();

            ServerStatus.Shutdown();

            StopDiscoveryService();

            mLog.DebugFormat("Cleanup done in {0} ms",
                Environment.TickCount - iTick);

            // Git listeners and the mapping runner are stopped only when the Git server
            // configuration is enabled; the start-up flag is not checked here.
            if (!GitServerConf.IsEnabled())
                return;

            GitHttpServer.Stop();

            GitTcpServer.Stop();

            GitMappingsBackgroundRunner.Stop();

            mLog.Debug("GitServer CleanUp done");
        }

        /// <summary>
        /// Stops the shared network layer first, then each listed server, and logs the elapsed
        /// ticks.
        /// </summary>
        static void StopNetwork(List<RunningSocketBasedServer> runningSocketBasedServers)
        {
            int iTick = Environment.TickCount;

            NetworkControl.StopNetwork();

            foreach (RunningSocketBasedServer socketProtocolIdServer in runningSocketBasedServers)
            {
                socketProtocolIdServer.Server.Stop();
            }

            mLog.DebugFormat("Network stopped in {0} ms", Environment.TickCount - iTick);
        }

        /// <summary>
        /// With an empty list, only NetworkControl is stopped.
        /// </summary>
        public static void ShutdownNetworkForTesting()
        {
            StopNetwork(new List<RunningSocketBasedServer>());
        }

        /// <summary>
        /// Applies a diff between the running endpoints and the loaded config, matching running
        /// servers by port only. Stops come first, so a port that moved to new settings is free
        /// before anything starts. Socket settings and certificates are then updated in place, and
        /// each entry is replaced so its EndPoint reflects the new config. New endpoints start last
        /// with the shared stub list, allow list and deny list.
        /// </summary>
        internal void ReloadNetworkConf(Configuration.NetworkConfiguration.Diff diff)
        {
            foreach(EndPoint endpoint in diff.ToStop())
            {
                RunningSocketBasedServer runningServer = mRunningSocketBasedServers.Find(
                    r => r.EndPoint.Port == endpoint.Port);

                if(runningServer != null)
                {
                    runningServer.Server.Stop();
                    mRunningSocketBasedServers.Remove(runningServer);
                }
            }

            foreach(EndPoint endpoint in diff.ToSetSocketSettings())
            {
                RunningSocketBasedServer runningServer = mRunningSocketBasedServers.Find(
                    r => r.EndPoint.Port == endpoint.Port);

                if(runningServer != null)
                {
                    runningServer.Server.UpdateSocketSettings(endpoint.GetSocketSettings());

                    mRunningSocketBasedServers.Remove(runningServer);
                    mRunningSocketBasedServers.Add(
                        new RunningSocketBasedServer(endpoint, runningServer.Server));
                }
            }

            foreach(EndPoint endpoint in diff.ToSetSslCertificate())
            {
                RunningSocketBasedServer runningServer = mRunningSocketBasedServers.Find(
                    r => r.EndPoint.Port == endpoint.Port);

                if(runningServer != null)
                {
                    X509Certificate certificate = StartPlasticProtocolServer.LoadCertificateOrCreateSelfSigned(
                        endpoint.SslPfxFile, endpoint.SslPfxFilePassword);

                    // A certificate that cannot be loaded leaves that server with its old
                    // certificate and old EndPoint entry; the loop moves on to the next endpoint.
                    if (certificate == null)
                    {
                        mLog.ErrorFormat("Port: {0}. Can't change certificate settings", endpoint.Port);
                        continue;
                    }

                    runningServer.Server.SetCertificate(certificate);

                    mRunningSocketBasedServers.Remove(runningServer);
                    mRunningSocketBasedServers.Add(
                        new RunningSocketBasedServer(endpoint, runningServer.Server));
                }
            }

            // Newly started servers are appended to the same list instance that the shell reader
            // and the network watcher hold.
            if(diff.ToStart().Count > 0)
            {
                mRunningSocketBasedServers.AddRange(
                    StartPlasticProtocolServer.StartEndpoints(
                        mStubList,
                        diff.ToStart(),
                        mNetworkAllowList,
                        mDenyAccessToUser,
                        mAcceptLoopParams));
            }

            // Port numbers in ServerConf are recomputed from the updated list, so stopped ports
            // drop to -1 and new ones appear.
            InitPortsWithoutRemoting(mRunningSocketBasedServers);

            if (ServerConf.Get().IsMultiInstanceServer())
            {
                ServiceGarage.Get().InitMultiInstanceForwarding(
                    ServerConf.Get().Port.Number);
            }
        }

        /// <summary>
        /// Publishes to ServerConf the port of the first running server of each kind: plain TCP,
        /// SSL TCP, plain UDT and SSL UDT. A kind with no running server is reported as -1.
        /// Example: plain TCP on 8087 and SSL TCP on 8088 give 8087, 8088, -1, -1.
        /// </summary>
        static void InitPortsWithoutRemoting(List<RunningSocketBasedServer> runningSocketBasedServers)
        {
            int iPlasticPipeServer_Normal_PortNumber = -1;
            int iPlasticPipeServer_Ssl_PortNumber = -1;
            int iPlasticPipeServer_Udt_PortNumber = -1;
            int iPlasticPipeServer_SUdt_PortNumber = -1;

            RunningSocketBasedServer runningPlasticPipeServer_Normal = runningSocketBasedServers.Find(r =>
                r.EndPoint.Type == EndPoint.TransportType.Tcp && r.EndPoint.Security == EndPoint.SecurityType.None);

            RunningSocketBasedServer runningPlasticPipeServer_Ssl = runningSocketBasedServers.Find(r =>
                r.EndPoint.Type == EndPoint.TransportType.Tcp && r.EndPoint.Security == EndPoint.SecurityType.Ssl);

            RunningSocketBasedServer runningPlasticPipeServer_Udt = runningSocketBasedServers.Find(r =>
                r.EndPoint.Type == EndPoint.TransportType.Udt && r.EndPoint.Security == EndPoint.SecurityType.None);

            RunningSocketBasedServer runningPlasticPipeServer_SUdt = runningSocketBasedServers.Find(r =>
                r.EndPoint.Type == EndPoint.TransportType.Udt && r.EndPoint.Security == EndPoint.SecurityType.Ssl);

            if(runningPlasticPipeServer_Normal != null)
            {
                iPlasticPipeServer_Normal_PortNumber = runningPlasticPipeServer_Normal.EndPoint.Port;
            }

            if(runningPlasticPipeServer_Ssl != null)
            {
                iPlasticPipeServer_Ssl_PortNumber = runningPlasticPipeServer_Ssl.EndPoint.Port;
            }

            if(runningPlasticPipeServer_Udt != null)
            {
                iPlasticPipeServer_Udt_PortNumber = runningPlasticPipeServer_Udt.EndPoint.Port;
            }

            if(runningPlasticPipeServer_SUdt != null)
            {
                iPlasticPipeServer_SUdt_PortNumber = runningPlasticPipeServer_SUdt.EndPoint.Port;
            }

            ServerConf.Get().InitPortsWithoutRemoting(
                iPlasticPipeServer_Normal_PortNumber,
                iPlasticPipeServer_Ssl_PortNumber,
                iPlasticPipeServer_Udt_PortNumber,
                iPlasticPipeServer_SUdt_PortNumber
            );
        }

        /// <summary>
        /// Thread-pool entry for deferred initialization. It sets up logging for this thread first,
        /// and param must be the ServiceGarage that Init queued.
        /// </summary>
        static void InitServicesThread(object param)
        {
            LoggerSetup.InitLogForInitServicesThread();

            ServiceGarage service = param as ServiceGarage;

            service.InitServices();

            ActivityScheduler.Get().Start();
        }

        /// <summary>
        /// Applies worker-thread bounds from server.conf only when they are positive; 0 or less
        /// leaves the pool as it is. Later changes are applied by ReloadServerConf.
        /// </summary>
        internal static void ReplaceOldRemotingConfParamsWithServerConf()
        {
            if (ServerConf.Get().GetMinWorkerThreads() > 0)
            {
                mLog.InfoFormat("Setting MinWorkerThreads from server.conf to {0}",
                    ServerConf.Get().GetMinWorkerThreads());

                WorkerThreadPool.Get().SetMinThreads(
                    ServerConf.Get().GetMinWorkerThreads());
            }

            if (ServerConf.Get().GetMaxWorkerThreads() > 0)
            {
                mLog.InfoFormat("Setting MaxWorkerThreads from server.conf to {0}",
                    ServerConf.Get().GetMaxWorkerThreads());

                WorkerThreadPool.Get().SetMaxThreads(
                    ServerConf.Get().GetMaxWorkerThreads());
            }
        }

        /// <summary>
        /// Must run before Init, which reads this flag and these ports when deciding whether to
        /// start the Git server. Ports of 0 or less keep the configured ones.
        /// </summary>
        public static void EnableGitServerFeature(int tcpPort, int httpPort)
        {
            mGitServerStartConfig.IsEnabled = true;
            mGitServerStartConfig.TcpPort = tcpPort;
            mGitServerStartConfig.HttpPort = httpPort;
        }

        /// <summary>
        /// Returns when a key is configured. A cloud server without a key fails with an exception.
        /// In OnlySecondaryAuthentication and NameIDWorkingMode it returns without a key. In any
        /// other mode it generates a key and saves it into the server config file.
        /// </summary>
        static void ValidateTokenPrivateKey()
        {
            if (!string.IsNullOrEmpty(ServerConf.Get().GetTokenPrivateKey()))
                return;

            SEIDWorkingMode seidWorkingMode = ServerConf.Get().GetSEIDWorkingMode();

            if(ServerConf.Get().IsCloud2())
                throw new Exception("Missing TokenPrivateKey setting on server.conf");

            if (seidWorkingMode == SEIDWorkingMode.OnlySecondaryAuthentication ||
                seidWorkingMode == SEIDWorkingMode.NameIDWorkingMode)
                return;

            mLog.Debug(
                "Configuring TokenPrivateKey, as it is required for the authentication mode but not present");

            var serverConfig = ServerConf.Get().GetServerConfigData();
            serverConfig.TokenPrivateKey = TokenSecretKey.Create();
            ServerConfigDataFile.Save(ServerConf.Get().ServerConfigFile, serverConfig);
        }

        /// <summary>
        /// Cloud servers always use tokens. Otherwise every working mode except
        /// OnlySecondaryAuthentication and NameIDWorkingMode uses them.
        /// </summary>
        static bool AreTokensSupported(SEIDWorkingMode workingMode, bool isCloud2)
        {
            if (isCloud2)
                return true;

            return workingMode != SEIDWorkingMode.OnlySecondaryAuthentication &&
                workingMode != SEIDWorkingMode.NameIDWorkingMode;
        }

        /// <summary>
        /// Collects stop and restart requests from the config watchers during one ConfigReloader
        /// pass and applies them together in Refresh. A stop wins: with both flags set, the server
        /// is shut down and not started again.
        /// </summary>
        class ReloadWebServer
        {
            internal ReloadWebServer(
                WebServer webServer,
                List<ServiceDescriptor> sharedServices)
            {
                mWebServer = webServer;
                mSharedServices = sharedServices;
            }

            internal void NeedsRestart()
            {
                mNeedsRestart = true;
            }

            internal void NeedsStop()
            {
                mNeedsStop = true;
            }

            /// <summary>
            /// Shuts the web server down when either flag is set, then starts it again with the
            /// current ServerConf and the shared services unless a stop was requested. The finally
            /// block clears both flags even when shutdown or start throws, so a failed restart is
            /// not retried until a later change sets a flag again.
            /// </summary>
            internal void Refresh()
            {
                try
                {
                    if (!mNeedsRestart && !mNeedsStop)
                        return;

                    mWebServer.ShutdownAsync().GetAwaiter().GetResult();

                    if (mNeedsStop)
                        return;

                    mWebServer.Start(
                        ServerConf.Get(),
                        WebServer.GetDefaultWebAdminContentRootDirPath(),
                        Organizations.GetIfConfigured() != null,
                        mSharedServices);
                }
                finally
                {
                    mNeedsRestart = false;
                    mNeedsStop = false;
                }
            }

            readonly WebServer mWebServer;
            readonly List<ServiceDescriptor> mSharedServices;

            bool mNeedsRestart;
            bool mNeedsStop;
        }

        /// <summary>
        /// Scheduled activity that polls each watched config file and applies its changes. Every
        /// watcher is optional, and an unset one is skipped.
        /// </summary>
        class ConfigReloader : IScheduledActivity
        {
            internal ConfigReloader(
                SystemRunner systemRunner,
                ReloadWebServer reloadWebServer)
            {
                mbRunning = false;

                mSystemRunner = systemRunner;

                mReloadWebServer = reloadWebServer;
            }

            /// <summary>
            /// The Watch methods only create watchers; nothing is checked until the scheduler runs
            /// Execute.
            /// </summary>
            internal void WatchNetworkConf(
                string networkConfPath,
                List<RunningSocketBasedServer> runningServers)
            {
                mReloadNetworkConf = new ReloadNetworkConf(
                    networkConfPath, runningServers, mSystemRunner, mReloadWebServer);
            }

            internal void WatchServerConf(
                string serverConfPath,
                ServerConfigData serverConfData,
                ITokenAuthControl ldapAuthControl)
            {
                mReloadServerConf = new ReloadServerConf(
                    serverConfPath, serverConfData, mSystemRunner,
                    ldapAuthControl, mReloadWebServer);
            }

            internal void WatchStorageConf(
                string jetConfPath,
                IDatalayerControl datalayerControl)
            {
                mReloadStorageConf = new ReloadStorageConf(jetConfPath, datalayerControl);
            }

            internal void WatchLicenseFile(
                string licensePath,
                string licenseTokenPath,
                ILicenseControl licenseControl)
            {
                mReloadLicenseFile = new ReloadLicenseFile(
                    licensePath, licenseTokenPath, licenseControl, mReloadWebServer);
            }

            /// <summary>
            /// A pass that finds another pass still running returns at once, so overlapping ticks
            /// never reload concurrently. Steps run in a fixed order with a cancellation check
            /// between them. The web server refresh comes last so it sees flags set by the server,
            /// license and network steps. A pass cancelled midway leaves any set web server flags
            /// for the next Refresh.
            /// </summary>
            void IScheduledActivity.Execute(CancellationToken cancellationToken)
            {
                lock (mLock)
                {
                    if (mbRunning)
                        return;

                    mbRunning = true;
                }

                try
                {
                    if (mReloadServerConf != null)
                        mReloadServerConf.Run();

                    if (cancellationToken.IsCancellationRequested)
                        return;

                    if (mReloadStorageConf != null)
                        mReloadStorageConf.Run();

                    if (cancellationToken.IsCancellationRequested)
                        return;

                    if (mReloadLicenseFile != null)
                        mReloadLicenseFile.Run();

                    if (cancellationToken.IsCancellationRequested)
                        return;

                    if (mReloadNetworkConf != null)
                        mReloadNetworkConf.Run();

                    if (cancellationToken.IsCancellationRequested)
                        return;

                    if (mReloadWebServer != null)
                        mReloadWebServer.Refresh();
                }
                finally
                {
                    lock (mLock)
                    {
                        mbRunning = false;
                    }
                }
            }

            /// <summary>
            /// Detects network config changes by last write time and keeps the endpoints that were
            /// last loaded from the file.
            /// </summary>
            class ReloadNetworkConf
            {
                readonly string mNetworkConfPath;

                DateTime mNetworkConfLastWriteTime;
                List<EndPoint> mCurrentlyConfiguredEndpoints;

                readonly List<RunningSocketBasedServer> mRunningServers;
                readonly SystemRunner mSystemRunner;
                readonly ReloadWebServer mReloadWebServer;

                internal ReloadNetworkConf(
                    string networkConfPath,
                    List<RunningSocketBasedServer> runningServers,
                    SystemRunner systemRunner,
                    ReloadWebServer reloadWebServer)
                {
                    // The baseline write time and endpoints are taken at construction, so only
                    // writes made after that are reported.
                    mNetworkConfLastWriteTime = File.GetLastWriteTime(networkConfPath);
                    mNetworkConfPath = networkConfPath;

                    mRunningServers = runningServers;
                    mSystemRunner = systemRunner;
                    mReloadWebServer = reloadWebServer;

                    mCurrentlyConfiguredEndpoints = Configuration
                        .NetworkConfiguration.Load(mNetworkConfPath);
                }

                /// <summary>
                /// When the write time differs, it reloads the file and builds two diffs. The diff
                /// against the previously loaded config only decides whether an SSL change needs a
                /// web server restart. The diff against the running endpoints decides what is
                /// actually stopped, retuned or started.
                /// </summary>
                internal void Run()
                {
                    DateTime dtWriteTime = File.GetLastWriteTime(mNetworkConfPath);

                    if(dtWriteTime == mNetworkConfLastWriteTime)
                        return;

                    // The write time is recorded before loading, so a file that fails to load is
                    // not retried until it is written again.
                    mNetworkConfLastWriteTime = dtWriteTime;

                    List<EndPoint> loadedEndpoints = Configuration.NetworkConfiguration.Load(
                        mNetworkConfPath);

                    Configuration.NetworkConfiguration.Diff currentlyConfiguredDiff = Configuration.NetworkConfiguration.Diff.Create(
                        mCurrentlyConfiguredEndpoints,
                        loadedEndpoints);

                    if(mReloadWebServer != null && currentlyConfiguredDiff.IsSslConfigurationChanged())
                    {
                        mReloadWebServer.NeedsRestart();
                    }

                    mCurrentlyConfiguredEndpoints = loadedEndpoints;

                    // As configured in the server, comparing with the currently used,
                    // because the difference is where ports are actually in use
                    // but they are configured with a different ssl/ip/any setting
                    List<EndPoint> runningEndpoints = mRunningServers.Select(
                        r => r.EndPoint).ToList();

                    Configuration.NetworkConfiguration.Diff diff = Configuration.NetworkConfiguration.Diff.Create(runningEndpoints, loadedEndpoints);

                    if (diff.NothingChanged())
                    {
                        SystemRunner.mLog.Info("network.conf file changed, but no relevant " +
                            "configuration changes detected. Skipping.");
                        return;
                    }

                    SystemRunner.mLog.Info("network.conf configuration changed, applying changes");

                    mSystemRunner.ReloadNetworkConf(diff);
                }
            }

            /// <summary>
            /// Detects server config changes by write time, then by comparing the loaded data with
            /// the last applied data through ServerConfigDataReflection.EqualityComparer. Only a
            /// real difference triggers a reload.
            /// </summary>
            class ReloadServerConf
            {
                DateTime mServerConfLastWriteTime;
                readonly string mServerConfFile;
                ServerConfigData mServerConfData;

                readonly SystemRunner mSystemRunner;
                readonly ITokenAuthControl mTokenAuthControl;
                readonly ReloadWebServer mReloadWebServer;

                internal ReloadServerConf(
                    string serverConfFile,
                    ServerConfigData serverConfData,
                    SystemRunner systemRunner,
                    ITokenAuthControl tokenAuthControl,
                    ReloadWebServer reloadWebServer)
                {
                    mServerConfLastWriteTime = File.GetLastWriteTime(serverConfFile);
                    mServerConfFile = serverConfFile;
                    mServerConfData = serverConfData;

                    mSystemRunner = systemRunner;
                    mTokenAuthControl = tokenAuthControl;
                    mReloadWebServer = reloadWebServer;
                }

                /// <summary>
                /// After ServerConf.Reload, each subsystem reacts only to its own settings:
                /// language, discovery, token auth, worker threads and the web admin tool. The new
                /// data becomes the baseline only at the end. An exception partway through
                /// therefore keeps the old baseline, and the change is not reapplied until the file
                /// is written again.
                /// </summary>
                internal void Run()
                {
                    DateTime dtWriteTime = File.GetLastWriteTime(mServerConfFile);

                    if (dtWriteTime == mServerConfLastWriteTime)
                        return;

                    mServerConfLastWriteTime = dtWriteTime;

                    ServerConfigData newServerConfigData =
                        ServerConfigDataFile.Load(mServerConfFile);

                    if (Codice.CM.Server.ServerConfigDataReflection.EqualityComparer.Equals(
                            newServerConfigData, mServerConfData))
                        return;

                    SystemRunner.mLog.Info("server.conf changed. Reloading");

                    ServerConf.Reload(newServerConfigData);

                    if (mServerConfData.Language != newServerConfigData.Language)
                    {
                        SystemRunner.mLog.InfoFormat("Language changed from [{0}] to [{1}]",
                            mServerConfData.Language, newServerConfigData.Language);

                        InitServerLocalization.FromLanguage(newServerConfigData.Language);
                    }

                    // Discovery is started or stopped to match the reloaded setting, read back
                    // from ServerConf rather than from the raw data.
                    if (mServerConfData.EnableDiscoveryService !=
                        newServerConfigData.EnableDiscoveryService)
                    {
                        SystemRunner.mLog.InfoFormat(
                            "EnableDiscoveryService changed from [{0}] to [{1}]",
                            mServerConfData.EnableDiscoveryService,
                            newServerConfigData.EnableDiscoveryService);

                        if (ServerConf.Get().EnableDiscoveryService())
                            mSystemRunner.StartDiscoveryService();
                        else
                            mSystemRunner.StopDiscoveryService();
                    }

                    // The web admin secret is reinitialized on every reload and passed to
                    // Configure in both token branches.
                    webadmin.SecretToken.Initialize();
                    string authToken = webadmin.SecretToken.Get();
                    string authSecondaryToken = webadmin.SecretToken.GetSecondary();

                    // With tokens supported, Configure runs only when a key, the revoked keys, the
                    // expiration or the working mode differs. Without token support, Configure
                    // runs on every reload with null keys and a zero expiration, keeping the web
                    // admin secrets, the JWKS cache and the issuers.
                    if(SystemRunner.AreTokensSupported(ServerConf.Get().GetSEIDWorkingMode(), ServerConf.Get().IsCloud2()))
                    {
                        if (mServerConfData.TokenPrivateKey !=
                                newServerConfigData.TokenPrivateKey
                            || mServerConfData.SecondaryTokenPrivateKey !=
                                newServerConfigData.SecondaryTokenPrivateKey
                            || mServerConfData.RevokedTokenPrivateKeys !=
                                newServerConfigData.RevokedTokenPrivateKeys
                            || mServerConfData.TokenExpirationTimeSpan !=
                                newServerConfigData.TokenExpirationTimeSpan
                            || mServerConfData.WorkingMode !=
                                newServerConfigData.WorkingMode)
                        {
                            // May generate and save a key or throw, as it does at start-up.
                            SystemRunner.ValidateTokenPrivateKey();

                            mTokenAuthControl.Configure(
                                ServerConf.Get().GetTokenPrivateKey(),
                                ServerConf.Get().GetSecondaryTokenPrivateKey(),
                                authToken,
                                authSecondaryToken,
                                ServerConf.Get().GetRevokedTokenPrivateKeys(),
                                ServerConf.Get().GetTokenExpiration(),
                                mSystemRunner.mUnityJwksCache,
                                ParseCommaSeparatedSetting.Parse(ServerConf.Get().GetUnityTokenSettings()?.ValidIssuers));
                        }
                    }
                    else
                    {
                        mTokenAuthControl.Configure(
                            tokenPrivateKey: null,
                            secondaryTokenPrivateKey: null,
                            authToken,
                            authSecondaryToken,
                            revokedTokenPrivateKeys: null,
                            tokenExpiration: TimeSpan.Zero,
                            mSystemRunner.mUnityJwksCache,
                            ParseCommaSeparatedSetting.Parse(ServerConf.Get().GetUnityTokenSettings()?.ValidIssuers));
                    }

                    if (mServerConfData.MinWorkerThreads !=
                        newServerConfigData.MinWorkerThreads)
                    {
                        SystemRunner.mLog.InfoFormat(
                            "MinWorkerThreads changed from [{0}] to {1}",
                            mServerConfData.MinWorkerThreads,
                            newServerConfigData.MinWorkerThreads);

                        WorkerThreadPool.Get().SetMinThreads(
                            ServerConf.Get().GetMinWorkerThreads());
                    }

                    if (mServerConfData.MaxWorkerThreads !=
                        newServerConfigData.MaxWorkerThreads)
                    {
                        SystemRunner.mLog.InfoFormat(
                            "MaxWorkerThreads changed from [{0}] to [{1}]",
                            mServerConfData.MaxWorkerThreads,
                            newServerConfigData.MaxWorkerThreads);

                        WorkerThreadPool.Get().SetMaxThreads(
                            ServerConf.Get().GetMaxWorkerThreads());
                    }

                    // A disabled web admin tool requests a stop. Enabling it, or changing its
                    // ports or the server type, requests a restart. If both apply, Refresh stops
                    // the server and does not start it.
                    if (mReloadWebServer != null)
                    {
                        if(!newServerConfigData.StartWebAdminTool)
                        {
                            // 'else' path covered by the "needs restart" case 
                            mReloadWebServer.NeedsStop();
                        }

                        if ((!mServerConfData.StartWebAdminTool && newServerConfigData.StartWebAdminTool)
                            || mServerConfData.WebAdminToolPort != newServerConfigData.WebAdminToolPort
                            || mServerConfData.WebAdminToolSslPort != newServerConfigData.WebAdminToolSslPort
                            || mServerConfData.ServerType != newServerConfigData.ServerType)
                        {
                            mReloadWebServer.NeedsRestart();
                        }
                    }

                    mServerConfData = newServerConfigData;
                }
            }

            /// <summary>
            /// Watches the storage config file and asks the data layer to reconfigure when it
            /// changes. A deleted file is logged and ignored, so the current storage settings stay
            /// in use.
            /// </summary>
            class ReloadStorageConf
            {
                internal ReloadStorageConf(
                    string jetConfFile,
                    IDatalayerControl datalayerControl)
                {
                    mJetConf = new WatchConfFileChanges();
                    mJetConf.Init(jetConfFile);
                    mDatalayerControl = datalayerControl;
                }

                internal void Run()
                {
                    string reason;

                    // the jet.conf file
                    if (mJetConf.Changed(out reason))
                    {
                        if (!mJetConf.Exists())
                        {
                            mLog.Info("Jet configuration has been deleted. " +
                                "Won't reload config.");

                            return;
                        }

                        mLog.InfoFormat("Jet config changed. Reason: [{0}]", reason);

                        mDatalayerControl.Reconfigure();
                    }
                }

                readonly WatchConfFileChanges mJetConf;
                readonly WatchConfFileChanges mDbConf;
                readonly IDatalayerControl mDatalayerControl;
            }

            /// <summary>
            /// Watches both license files and reloads the license when either changes, unless both
            /// are missing. If the reload moves the server into or out of local-only mode, the web
            /// server follows: leaving local-only mode requests a restart, entering it requests a
            /// stop.
            /// </summary>
            class ReloadLicenseFile
            {
                internal ReloadLicenseFile(
                    string licenseFile,
                    string licenseTokenFile,
                    ILicenseControl licenseControl,
                    ReloadWebServer reloadWebServer)
                {
                    mLicenseFile = new WatchConfFileChanges();
                    mLicenseFile.Init(licenseFile);

                    mTokenFile = new WatchConfFileChanges();
                    mTokenFile.Init(licenseTokenFile);

                    mLicenseControl = licenseControl;
                    mReloadWebServer = reloadWebServer;
                }

                internal void Run()
                {
                    string reason;
                    // Both watchers are queried before deciding, so neither is skipped when the
                    // other one reports a change.
                    bool bLicenseChanged = mLicenseFile.Changed(out reason);

                    string tokenReason;
                    bool bLicenseTokenChanged = mTokenFile.Changed(out tokenReason);

                    if (!bLicenseTokenChanged && !bLicenseChanged)
                        return;

                    if (!mTokenFile.Exists() && !mLicenseFile.Exists())
                    {
                        mLog.Info("plasticd.token.lic doesn't exist and plastic.lic " +
                            "doesn't exist. Won't reload config.");

                        return;
                    }

                    if (bLicenseTokenChanged)
                        mLog.InfoFormat("plasticd.token.lic changed. Reason: [{0}]",
                            tokenReason);

                    if (bLicenseChanged)
                        mLog.InfoFormat("plastic.lic changed. Reason: [{0}]",
                            reason);

                    bool bIsLocalOnlyServerBeforeConf = mLicenseControl.IsLocalOnlyServer();

                    mLicenseControl.ReloadLicense();

                    bool bIsLocalOnlyServerAfterConf = mLicenseControl.IsLocalOnlyServer();

                    // Example: before true and after false means the server left local-only mode,
                    // so a restart request makes the next Refresh start the web server. The same
                    // mode before and after, or no ReloadWebServer, ends here.
                    if (bIsLocalOnlyServerBeforeConf == bIsLocalOnlyServerAfterConf ||
                        mReloadWebServer == null)
                    {
                        return;
                    }

                    if(bIsLocalOnlyServerBeforeConf)
                        mReloadWebServer.NeedsRestart();
                    else
                        mReloadWebServer.NeedsStop();
                }

                readonly WatchConfFileChanges mLicenseFile;
                readonly WatchConfFileChanges mTokenFile;
                readonly ILicenseControl mLicenseControl;
                readonly ReloadWebServer mReloadWebServer;
            }

            /// <summary>
            /// Guards only mbRunning; the reload work itself runs outside the lock.
            /// </summary>
            readonly object mLock = new object();

            ReloadServerConf mReloadServerConf;
            ReloadStorageConf mReloadStorageConf;
            ReloadLicenseFile mReloadLicenseFile;
            ReloadNetworkConf mReloadNetworkConf;

            bool mbRunning;

            readonly SystemRunner mSystemRunner;
            readonly ReloadWebServer mReloadWebServer;
        }

        /// <summary>
        /// Adapts a NegotiateStream to the security stub. CreateStream must be called first,
        /// because every other member uses the stream it stores, and each call replaces the
        /// previous stream.
        /// </summary>
        class ServerSideNegotiateActiveDirectory :
            SecurityHandlerStub.INegotiateActiveDirectory
        {
            void SecurityHandlerStub.INegotiateActiveDirectory.CreateStream(
                Stream innerStream, bool leaveInnerStreamOpen)
            {
                mNegotiateStream = new NegotiateStream(innerStream, leaveInnerStreamOpen);
            }

            void SecurityHandlerStub.INegotiateActiveDirectory.AuthenticateAsServer()
            {
                mNegotiateStream.AuthenticateAsServer();
            }

            string SecurityHandlerStub.INegotiateActiveDirectory.GetRemoteIdentityName()
            {
                return mNegotiateStream.RemoteIdentity.Name;
            }

            int SecurityHandlerStub.INegotiateActiveDirectory.ReadByte()
            {
                return mNegotiateStream.ReadByte();
            }

            void SecurityHandlerStub.INegotiateActiveDirectory.CloseStream()
            {
                mNegotiateStream.Close();
            }

            NegotiateStream mNegotiateStream;
        }

        /// <summary>
        /// Resolves a repository spec through the server's repository handler, using the
        /// organization, user and machine taken from the current call context.
        /// </summary>
        class ServerRepositorySpecResolver : Codice.Client.Common.IRepositorySpecResolver
        {
            readonly IServerRepositoryHandler mRepositoryHandler;

            internal ServerRepositorySpecResolver(IServerRepositoryHandler repositoryHandler)
            {
                mRepositoryHandler = repositoryHandler;
            }

            RepositoryInfo Codice.Client.Common.IRepositorySpecResolver.GetRepInfo(
                Codice.CM.Common.RepositorySpec repSpec)
            {
                uint organizationId = Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(),
                    CmCallContext.Current.GetOrganization());
                SEID user = CmCallContext.Current.GetUser();
                string machineName = CmCallContext.Current.GetMachineName();

                RepositoryInfo repInfo = mRepositoryHandler.GetRepositoryInfo(
                    organizationId, repSpec.Name, user, machineName);

                // cannot return the basic RepositoryInfo, because it does not
                // contain Server, which is required for Branch resolving
                return new RepositoryInfo(repInfo.Id, repInfo.Name, repSpec.Server,
                    repInfo.GUID, repInfo.Type, repInfo.Owner);
            }
        }

        /// <summary>
        /// Called by ReloadStorageConf when the storage config file changes and still exists.
        /// </summary>
        public interface IDatalayerControl
        {
            void Reconfigure();
        }

        /// <summary>
        /// ReloadLicense rereads the license files. IsLocalOnlyServer is read before and after the
        /// reload so a mode switch can stop or restart the web server.
        /// </summary>
        public interface ILicenseControl
        {
            void ReloadLicense();
            bool IsLocalOnlyServer();
        }

        /// <summary>
        /// Called once by Init and again by ReloadServerConf. The token keys may be null when the
        /// working mode does not use tokens; on reload that case also passes a zero expiration.
        /// </summary>
        public interface ITokenAuthControl
        {
            void Configure(
                string tokenPrivateKey,
                string secondaryTokenPrivateKey,
                string webTokenKey,
                string secondaryWebTokenKey,
                string[] revokedTokenPrivateKeys,
                TimeSpan tokenExpiration,
                JsonWebKeySetCache unityKeysCache,
                string[] validUnityIssuers);
        }

        static readonly ILog mLog = LogManager.GetLogger("Daemon");
        /// <summary>
        /// Static and changed by EnableGitServerFeature; Init reads it through IsGitServerEnabled
        /// when deciding whether to start the Git server.
        /// </summary>
        static GitServerStartConfig mGitServerStartConfig = new GitServerStartConfig();

        /// <summary>
        /// Created with the runner and started in Init; CleanUp stops them after the asynchronous
        /// stops finish.
        /// </summary>
        readonly ReadWatchDogCommands mReadWatchDogCommands = new ReadWatchDogCommands();
        readonly ReadShellCommands mReadShellCommands = new ReadShellCommands();
        readonly AlertWatchDogAboutProblems mAlertWatchDogAboutProblems = new AlertWatchDogAboutProblems();

        readonly bool mbIsCloudEditionLocalServer;
        readonly bool mbIsALocalOnlyServerEdition;

        EventSenderScheduler mEventSenderScheduler;
        StubList mStubList;

        AutoDiscoveryService mAutoDiscoveryService;

        readonly LoaderConfig mConfig;

        ConfigReloader mConfigReloader;
        OrganizationUsageMonitor mOrganizationUsageMonitor;
        Cloud.OrganizationMoving.OrganizationMoving mOrganizationMoving;

        NetworkAllowList mNetworkAllowList;
        DenyAccessToUser mDenyAccessToUser;

        AcceptLoopParams mAcceptLoopParams;

        JsonWebKeySetCache mUnityJwksCache;

        /// <summary>
        /// Starts empty. Init replaces it on editions that read the network config and adds to it
        /// on the local-only edition. From then on the same instance is shared with the shell
        /// reader and the network watcher, and ReloadNetworkConf changes it in place.
        /// </summary>
        List<RunningSocketBasedServer> mRunningSocketBasedServers =
            new List<RunningSocketBasedServer>();

        readonly ITokenAuthControl mAuthControl;
        readonly IDatalayerControl mDatalayerControl;
        readonly ILicenseControl mLicenseControl;

        readonly ProcessChannel mWatchdogChannel;
        readonly IActiveAlertChannel mActiveAlertChannel;
        IDevopsPlugService mDevopsPlugService;
        IDevopsMergebotService mDevopsMergebotService;
        AutoCleanupFileToUploadData mAutoCleanupFileToUploadData;
        HoundDogThread mHoundDogThread;
        JobQueue mJobQueue;

        /// <summary>
        /// Services handed to the web server on every start and restart: the alert channel, plus
        /// the organization moving endpoints when moving is enabled.
        /// </summary>
        readonly List<ServiceDescriptor> mSharedWebServices =
            new List<ServiceDescriptor>();

        /// <summary>
        /// Null until Init reaches it; CleanUp skips the shutdown while it is null.
        /// </summary>
        WebServer mWebServer;
    }
}
