using Codice.CM.Interfaces;
using Codice.CM.Server;

namespace Codice.Client.Common
{
    /// <summary>
    /// The handlers of a server. This server's own handlers are used in process; any other
    /// server is reached through a protocol proxy.
    /// </summary>
    public partial class CmConnection
    {
        public IItemHandler GetItemHandler(string server)
        {
            return GetHandler<IItemHandler>(server, "ItemHandler");
        }

        public IBranchHandler GetBranchHandler(string server)
        {
            return GetHandler<IBranchHandler>(server, "BranchHandler");
        }

        public IRepositoryHandler GetRepositoryHandler(string server)
        {
            return GetHandler<IRepositoryHandler>(server, "RepositoryHandler");
        }

        public IInfoHandler GetInfoHandler(string server)
        {
            return GetHandler<IInfoHandler>(server, "InfoHandler");
        }

        /// <summary>
        /// The profiles of profiles.conf, read once.
        /// </summary>
        public ProfileManager GetProfileManager()
        {
            lock (mProfileManagerLock)
            {
                if (mProfileManager == null)
                    mProfileManager = ProfileManager.Create(GetBuildPlasticServer());

                return mProfileManager;
            }
        }

        static T GetHandler<T>(string server, string serviceName) where T : class
        {
            return ServiceLocator.GetServiceLocallyOrRemotely<T>(
                server, serviceName, ServiceGarage.Get());
        }

        ProfileManager mProfileManager;
        readonly object mProfileManagerLock = new object();
    }
}
