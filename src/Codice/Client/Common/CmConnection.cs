using PlasticPipe;

using Codice.CM.Common;
using Codice.CM.Common.CloudRegion;
using Codice.CM.Common.Mount;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Client.Commands;
using Codice.Client.Common.Threading;
using Codice.Client.Common.Connection.ServerAlias;
using Codice.Client.Common.Connection;

namespace Codice.Client.Common
{
    public partial class CmConnection : IItemHandlerProvider, IBranchHandlerProvider
    {
        public IUnityOrgCache UnityOrgCache { get { return null; } }

        /// <summary>
        /// Lazily creates the shared connection on first use.
        /// </summary>
        public static CmConnection Get()
        {
            if (mInstance == null)
            {
                if (mInstance == null)
                    mInstance = new CmConnection();
            }

            return mInstance;
        }

        /// <summary>
        /// Returns the current call context as the backup. EndNonTransactionCall does nothing with
        /// it, so nothing is restored when the call ends.
        /// </summary>
        public CmCallContext BeginNonTransactionCall()
        {
            return CmCallContext.Current.Get();
        }

        public void EndNonTransactionCall(CmCallContext contextBackup)
        {
        }

        public IItemHandler GetItemHandler(string server)
        {
            return ServiceLocator.GetServiceLocallyOrRemotely<IItemHandler>(
                server, "ItemHandler", ServiceGarage.Get());
        }

        public IBranchHandler GetBranchHandler(string server)
        {
            return ServiceLocator.GetServiceLocallyOrRemotely<IBranchHandler>(
                server, "BranchHandler", ServiceGarage.Get());
        }

        public IRepositoryHandler GetRepositoryHandler(string server)
        {
            return ServiceLocator.GetServiceLocallyOrRemotely<IRepositoryHandler>(
                server, "RepositoryHandler", ServiceGarage.Get());
        }

        public IInfoHandler GetInfoHandler(string server)
        {
            return ServiceLocator.GetServiceLocallyOrRemotely<IInfoHandler>(
                server, "InfoHandler", ServiceGarage.Get());
        }

        /// <summary>
        /// The proxy (cache) server is reached with the credentials of the current call, so the
        /// server those credentials authenticate against does not change the handler.
        /// </summary>
        public ICacheHandler GetCacheHandler(string cacheServer, string authServer)
        {
            return ServiceLocator.GetServiceLocallyOrRemotely<ICacheHandler>(
                cacheServer, "CacheHandler", ServiceGarage.Get());
        }

        /// <summary>
        /// Calls to other servers carry the credentials of the call being served; null when the
        /// call has none.
        /// </summary>
        public Credentials GetRemoteCreds(string server)
        {
            return CmCallContext.Current.GetCredentials();
        }

        /// <summary>
        /// The user of this process's calls is the one of the call being served, which the call
        /// context already holds: there is no other default user to set.
        /// </summary>
        public void InitCallContextWithDefaultUser()
        {
        }

        internal BuildPlasticServer GetBuildPlasticServer()
        {
            return ServiceLocator.GetBuildPlasticServer();
        }

        /// <summary>
        /// Cloud region lookup always fails here: cloudRegion is null and the result is false.
        /// GetAlias likewise returns null for any URL.
        /// </summary>
        internal bool TryGetCloudOrganizationRegion(string serverUrl, out CloudOrganizationRegion cloudRegion)
        {
            cloudRegion = null;
            return false;
        }

        internal ServerAlias GetAlias(string serverUrl)
        {
            return null;
        }

        private static CmConnection mInstance;
    }
}
