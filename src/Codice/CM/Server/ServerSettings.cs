/*
 * Holds process-wide server settings behind a lazily created shared instance. Building that
 * instance wires a garage server comparer and a server solver into the server locator, and later
 * calls reuse those two objects to resolve an organization's default server and to compare server
 * names. The instance also tracks a maximum user count that depends on the edition's capabilities.
 * Shutdown drops the instance, so the next Get builds a new one and initializes the locator again.
 */
using Codice.CM.Common;
using Codice.CM.ConfigureHelper;
using Codice.CM.Server.Locator;
using Codice.Utils;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public class ServerSettings
    {
        /// <summary>
        /// Creates the shared instance on first use and returns that same object on later calls
        /// until Shutdown clears it.
        /// </summary>
        public static ServerSettings Get()
        {
            if (mInstance == null)
                mInstance = new ServerSettings();

            return mInstance;
        }

        public static void Shutdown()
        {
            mInstance = null;
        }

        public string GetFullServer()
        {
            // Uses the organization from the current call context, so this only gives a meaningful
            // answer while a request context is active.
            return mServerSolver.GetDefaultServerForOrganization(
                CmCallContext.Current.GetOrganization());
        }

        public string GetFullServerForOrganization(uint orgId)
        {
            Organizations orgs = Organizations.GetIfConfigured();
            return mServerSolver.GetDefaultServerForOrganization(
                Organizations.GetOrganizationNameFromId(orgs, orgId));
        }

        /// <summary>
        /// A null or empty server name counts as the same server, so callers that pass no server
        /// are treated as local.
        /// </summary>
        public bool IsSameServer(string server)
        {
            // this test is needed by applyWs
            if (server == null || server == string.Empty)
            {
                mLog.DebugFormat("ServerSettings.IsSameServer. server is empty"); //$NON-NLS-1$
                return true;
            }

            return mServerComparer.IsSameServer(server);
        }

        public void Init()
        {
            CmEnvironment.OverridenMachineName = "Server:" + System.Environment.MachineName;
        }

        public void SetMaxUserNumber(int number)
        {
            // Without the unlimited-users capability, any value above 10 is rejected; 10 itself
            // and values at or below zero are accepted and stored.
            if (!EditionManager.Get().CheckCapability(
                EnumEditionCapabilities.UnlimitedUsers)
                && number > 10)
                throw new CmException("USER_LIMIT_EXCEEDED");

            mMaxUserNumber = number;
        }

        public int GetMaxUserNumber()
        {
            return mMaxUserNumber;
        }

        /// <summary>
        /// The solver field initializer runs before this body, so both objects handed to the
        /// locator already exist.
        /// </summary>
        ServerSettings()
        {
            mServerComparer = new GarageServerComparer();
            ServerLocator.Get().Init(mServerComparer, mServerSolver);
        }

        ServerSolver mServerSolver = new ServerSolver();

        /// <summary>
        /// Stays 0 until SetMaxUserNumber succeeds.
        /// </summary>
        int mMaxUserNumber = 0;

        ServerComparer mServerComparer;

        static ServerSettings mInstance;

        static readonly ILog mLog = LogManager.GetLogger("ServerSettings"); //$NON-NLS-1$
    }
}
