/*
 * Registers, initializes and shuts down the server's services and hands out shared service objects
 * through a lazily created shared instance. Startup goes through SetServiceGarage,
 * RegisterServices and then InitServices; public services are kept by name in registration order
 * and initialized and shut down in that order, while internal services are only looked up. Plug,
 * mergebot and web socket objects are injected through the Init setters and returned unchanged by
 * the getters. In a multi-instance configuration a running-instances object is built on first use
 * and cached, and it registers this instance, lists the others for forwarding and unregisters this
 * instance on shutdown.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server.Devops;
using Codice.CM.Server.Locator;
using Codice.CM.Server.WebSockets;
using Codice.Utils;
using Codice.LogWrapper;

using PlasticPipe.Server;
using System.Collections.Generic;

namespace Codice.CM.Server
{
    public class ServiceGarage
    {
        public static ServiceGarage Get()
        {
            if (mInstance == null)
                mInstance = new ServiceGarage();
            return mInstance;
        }

        /// <summary>
        /// Calls Get, so shutting down with no instance first creates one and then shuts it down;
        /// elapsed time is logged in milliseconds.
        /// </summary>
        public static void Shutdown()
        {
            int now = System.Environment.TickCount;

            Get().ShutdownServices();
            mInstance = null;

            mLog.DebugFormat("Service garage finished in {0} ms",  //$NON-NLS-1$
                System.Environment.TickCount - now);
        }

        /// <summary>
        /// Gives every object that implements IInitServices a reference back to this garage; other
        /// objects are skipped.
        /// </summary>
        public void SetServiceGarage(Dictionary<string, ICmService> objects)
        {
            foreach (string objectName in objects.Keys)
            {
                IInitServices initService = objects[objectName] as IInitServices;
                if (initService == null)
                    continue;

                initService.SetGarage(this);
            }
        }

        /// <summary>
        /// Each configured object name must be a key in the dictionary, otherwise the indexer
        /// throws and registration stops part way.
        /// </summary>
        public void RegisterServices(LoaderConfig config, Dictionary<string, ICmService> objects)
        {
            foreach (ServiceConfig serviceConfig in config.Services)
            {
                RegisterService(objects[serviceConfig.ObjectName], serviceConfig.ServiceName);
            }

            foreach (ServiceConfig serviceConfig in config.InternalServices)
            {
                RegisterInternalService(objects[serviceConfig.ObjectName], serviceConfig.ServiceName);
            }
        }

        /// <summary>
        /// Runs in registration order, skipping null entries, and logs how long each service took
        /// to start.
        /// </summary>
        public void InitServices()
        {
            mLog.Info("Going to init services");

            foreach (string serviceName in mServiceNames)
            {
                ICmService service = mServices[serviceName];
                if (service == null)
                    continue;

                int now = System.Environment.TickCount;

                service.InitService();

                mLog.InfoFormat("{0} started. {1} ms",
                    serviceName, System.Environment.TickCount - now); //$NON-NLS-1$
            }
        }

        /// <summary>
        /// Requires a multi-instance configuration, since the lookup returns null otherwise.
        /// </summary>
        public void InitMultiInstanceForwarding(int port)
        {
            GetMultiInstanceRunningInstances().RegisterCurrentInstance(port);
		}

		public IMergebotTriggerService GetMergebotTriggerService()
		{
			return mMergebotTriggerService;
		}

		public IDevopsPlugService GetDevopsPlugService()
		{
			return mDevopsPlugService;
		}

		public IIssueTrackerPlugService GetIssueTrackerPlugService(uint orgId)
		{
			return mGetPlugServicesForOrganization.GetIssueTrackerPlugServiceForOrganization(orgId);
		}

		public INotifierPlugService GetNotifierPlugService(uint orgId)
		{
			return mGetPlugServicesForOrganization.GetNotifierPlugServiceForOrganization(orgId);
		}

		public IContinuousIntegrationPlugService GetContinuousIntegrationService(uint orgId)
		{
			return mGetPlugServicesForOrganization.GetContinuousIntegrationPlugServiceForOrganization(orgId);
		}

		internal PlasticWebSocketServer GetWebSocketServer()
		{
			return mWebSocketServer;
		}

		public IDevopsMergebotService GetDevopsMergebotService()
        {
            return mDevopsMergebotService;
        }

        public Dictionary<string, ICmService> GetServices()
        {
            return mServices;
        }

        /// <summary>
        /// Searches only the public services; internal services are reached through FindService.
        /// </summary>
        public object FindExternalService(string serviceName)
        {
            ICmService service;
            if (mServices.TryGetValue(serviceName, out service))
                return service;

            return null;
        }

        /// <summary>
        /// Returns null for an unknown name, but a service registered under that name with another
        /// type makes the cast throw.
        /// </summary>
        public T FindService<T>(string serviceName)
            where T : class
        {
            object service;
            if (!mInternalServices.TryGetValue(serviceName, out service))
                return null;

            return (T)service;
        }

        /// <summary>
        /// Runs lazily as an iterator, so remote proxies are built as the caller enumerates;
        /// outside multi-instance mode nothing is yielded.
        /// </summary>
        public IEnumerable<IForwardHandler> GetForwardServiceFromOtherInstances()
        {
            MultiInstanceRunningInstances multiInstanceRunningInstances =
                GetMultiInstanceRunningInstances();

            List<string> serverInstances = multiInstanceRunningInstances == null ? // default
                new List<string>(0) : multiInstanceRunningInstances.GetOtherAvailableServerInstanceUrls();

            foreach (string serverInstance in serverInstances)
            {
                yield return ServiceLocator.GetRemoteService<IForwardHandler>(
                    ServiceLocator.GetBuildPlasticServer().FromString(serverInstance));
            }
        }

        /// <summary>
        /// Outside multi-instance mode the server counts as a single running instance.
        /// </summary>
        public int GetRunningInstances()
        {
            MultiInstanceRunningInstances multiInstanceRunningInstances =
                GetMultiInstanceRunningInstances();

            if (multiInstanceRunningInstances != null)
                return multiInstanceRunningInstances.GetRunningInstances();

            return 1;
        }

        public void InitMergebotTriggerService(IMergebotTriggerService mergebotService)
        {
            mMergebotTriggerService = mergebotService;
        }

        public void InitGetPlugServicesForOrganization(IGetPlugServicesForOrganization getPlugServicesForOrganization)
        {
            mGetPlugServicesForOrganization = getPlugServicesForOrganization;
        }

        internal void InitDevopsPlugService(IDevopsPlugService devopsPlugService)
        {
            mDevopsPlugService = devopsPlugService;
        }

        internal void InitDevopsMergebotService(IDevopsMergebotService devopsMergebotService)
        {
            mDevopsMergebotService = devopsMergebotService;
        }

        internal void InitWebSocketServer(PlasticWebSocketServer webSocketServer)
        {
            mWebSocketServer = webSocketServer;
        }

        /// <summary>
        /// Shuts services down in the same order they were registered, then unregisters this
        /// instance when multi-instance mode is active.
        /// </summary>
        void ShutdownServices()
        {
            foreach (string serviceName in mServiceNames)
            {
                ICmService service = mServices[serviceName];
                if (service == null)
                    continue;

                ShutdownService(service);
            }

            MultiInstanceRunningInstances multiInstanceRunningInstances =
                GetMultiInstanceRunningInstances();

            if (multiInstanceRunningInstances == null)
                return;

            multiInstanceRunningInstances.UnregisterCurrentInstance();
        }

        void ShutdownService(ICmService service)
        {
            service.ShutdownService();
        }

        void RegisterService(ICmService service, string serviceName)
        {
            // When a name is registered twice, the first service is kept and the later one is
            // ignored.
            if (mServices.ContainsKey(serviceName))
                return;

            mServiceNames.Add(serviceName);
            mServices.Add(serviceName, service);
        }

        void RegisterInternalService(object service, string serviceName)
        {
            if (mInternalServices.ContainsKey(serviceName))
                return;

            mInternalServices.Add(serviceName, service);
        }

        /// <summary>
        /// The running-instances object is built once under the lock and cached; while the
        /// configuration is not multi-instance the result is null and the configuration is checked
        /// again on every call.
        /// </summary>
        MultiInstanceRunningInstances GetMultiInstanceRunningInstances()
        {
            lock(mSyncLock)
            {
                if (mMultiInstanceRunningInstances != null)
                    return mMultiInstanceRunningInstances;

                if (!ServerConf.Get().IsMultiInstanceServer())
                    return null;

                mMultiInstanceRunningInstances = MultiInstanceRunningInstances.Build();

                return mMultiInstanceRunningInstances;
            }
        }

        Dictionary<string, ICmService> mServices = new Dictionary<string, ICmService>();
        /// <summary>
        /// Records registration order, which the dictionary does not guarantee, for initialization
        /// and shutdown.
        /// </summary>
        List<string> mServiceNames = new List<string>();
        Dictionary<string, object> mInternalServices = new Dictionary<string, object>();

		readonly object mSyncLock = new object();
        volatile MultiInstanceRunningInstances mMultiInstanceRunningInstances;

		IMergebotTriggerService mMergebotTriggerService = null;
		IGetPlugServicesForOrganization mGetPlugServicesForOrganization = null;
		IDevopsPlugService mDevopsPlugService = null;
        PlasticWebSocketServer mWebSocketServer = null;
        IDevopsMergebotService mDevopsMergebotService = null;

		static ServiceGarage mInstance;

        static readonly ILog mLog = LogManager.GetLogger("ServiceGarage"); //$NON-NLS-1$
    }
}
