/*
 * Guards an inner IServerInfoHandler by running a security check on each call and then passing the
 * arguments to the handler set by Chain, returning that handler's result. Chain must run before
 * any call does useful work, because every method tests mChained first and returns early while it
 * is null. The checks come in three strengths. GetServerInstanceId has none, and most reads
 * require CheckUserCanLogin against the method call registered on the current thread. The four
 * write operations require administrator status and throw CmException otherwise, while
 * GetLicenseData lets administrators skip the login check.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using SecurityManager;
using PlasticPipe.Certificates;

namespace Codice.CM.Server
{
    /// <summary>
    /// Access-checking layer. A call reaches the chained handler only after its check passes. With
    /// nothing chained, methods return null or 0, or do nothing, instead of throwing.
    /// </summary>
    public class SecuredInfoHandler : IChain, IServerInfoHandler, ICmService
    {
        /// <summary>
        /// If dst is offered under this interface name but does not implement it, the cast throws
        /// InvalidCastException and mChained stays null.
        /// </summary>
        public void Chain(
            object dst,
            string interfaceName)
        {
            // First handler wins. Later Chain calls for this interface are ignored.
            if ((interfaceName == "IServerInfoHandler") && (mChained == null))
                mChained = (IServerInfoHandler)dst;
        }

        /// <summary>
        /// The is test is false for null, so with nothing chained both lifecycle calls do nothing.
        /// </summary>
        public void InitService()
        {
            // Lifecycle calls are passed on only when the chained object is also an ICmService.
            if (mChained is ICmService)
                ((ICmService)mChained).InitService();
        }

        public void ShutdownService()
        {
            if (mChained is ICmService)
                ((ICmService)mChained).ShutdownService();
        }

        public object GetServerInstanceId(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            // In every forwarding method the null test comes before any security check, so with
            // nothing chained even a caller who would be refused gets the default value instead of
            // an exception. This method runs no check at all, so any caller reaching it gets the
            // chained instance id.
            if (mChained == null)
                return null;

            return mChained.GetServerInstanceId(
                orgId, user, clientMachine);
        }

        public long GetUtcTimestamp(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return 0;

            // CheckUserCanLogin returns nothing, so it can only stop a rejected caller by throwing
            // before the call is forwarded.
            SecurityFactory.CheckUserCanLogin(orgId, user,
                PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread());

            return mChained.GetUtcTimestamp(
                orgId, user, clientMachine);
        }

        /// <summary>
        /// Guarded the same way as GetUtcTimestamp; packetSizeInMBytes is passed on without any
        /// range check here.
        /// </summary>
        public DataPacket NetworkBenchmarkDownload(
            uint orgId,
            int packetSizeInMBytes,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            SecurityFactory.CheckUserCanLogin(orgId, user,
                PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread());

            return mChained.NetworkBenchmarkDownload(
                orgId, packetSizeInMBytes, user,
                    clientMachine);
        }

        public void NetworkBenchmarkUpload(
            uint orgId,
            DataPacket dataPacket,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return;

            SecurityFactory.CheckUserCanLogin(orgId, user,
                PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread());

            mChained.NetworkBenchmarkUpload(
                orgId, dataPacket, user, clientMachine);
        }

        public LicenseData GetLicenseData(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            // Read before the administrator test, although only the non-admin path passes it to
            // CheckUserCanLogin.
            PlasticPipe.Server.PlasticMethodCall methodCall =
                PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread();

            // Administrators skip the login check. Every other user must pass it before reading
            // the license.
            if (!SecurityFactory.GetUser(orgId).IsAdministrator(orgId, user))
                SecurityFactory.CheckUserCanLogin(orgId, user, methodCall);

            return mChained.GetLicenseData(
                orgId, user, clientMachine);
        }

        public void UpdateLicense(
            uint orgId,
            byte[] licenseData,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return;

            // Renewing the license, setting encryption, accepting certificates and running admin
            // commands are admin-only. The CmException key names the operation that was refused.
            if (!SecurityFactory.IsAdministrator(orgId, user))
                throw new CmException("ONLY_ADMIN_CAN_RENEW_LICENSE");

            mChained.UpdateLicense(
                orgId, licenseData, user, clientMachine);
        }

        public void SetServerEncryption(
                uint orgId,
                string server,
                Codice.CM.Common.EnumCompressionType encryption,
                string password,
                SEID user,
                string clientMachine)
        {
            if (mChained == null)
                return;

            // Same admin-only gate as UpdateLicense; the password is only forwarded and is not
            // inspected here.
            if (!SecurityFactory.IsAdministrator(orgId, user))
                throw new CmException("ONLY_ADMIN_CAN_SET_SERVER_ENCRYPTION");

            mChained.SetServerEncryption(
                orgId, server, encryption, password, user,
                    clientMachine);
        }

        public void InstallServerCertificate(
            uint orgId,
            PlasticCertInfo cert,
            bool addToStore,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return;

            if (!SecurityFactory.IsAdministrator(orgId, user))
                throw new CmException("ONLY_ADMIN_CAN_ACCEPT_CERT");

            mChained.InstallServerCertificate(
                orgId, cert, addToStore, user, clientMachine);
        }

        public string ExecuteAdminCommand(
            uint orgId,
            string command,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            // The command text goes to the chained handler unchanged. Only the caller's admin
            // status is checked here.
            if (!SecurityFactory.IsAdministrator(orgId, user))
                throw new CmException("ONLY_ADMIN_CAN_EXECUTE_ADMIN_COMMAND");

            return mChained.ExecuteAdminCommand(
                orgId, command, user, clientMachine);
        }

        public WebadminAddress GetWebadminPortAndProtocol(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            // Only the login check runs here; any narrower rule on who receives the port is left
            // to the chained handler.
            SecurityFactory.CheckUserCanLogin(orgId, user,
                PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread());

            return mChained.GetWebadminPortAndProtocol(
                orgId, user, clientMachine);
        }

        public string GetCustomClientMessage(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            SecurityFactory.CheckUserCanLogin(orgId, user,
                PlasticPipe.Server.CallLog.GetMethodCallRegisteredOnCurrentThread());

            return mChained.GetCustomClientMessage(
                orgId, user, clientMachine);
        }

        /// <summary>
        /// Assigned only by Chain and never cleared, so once it is set every method forwards to the
        /// same handler for the life of this object.
        /// </summary>
        IServerInfoHandler mChained;
    }
}
