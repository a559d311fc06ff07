/*
 * Serves informational and administrative server requests: server id, UTC timestamp, network
 * benchmarks, license read and update, encryption settings, certificate install, admin commands,
 * web admin address and a custom client message. Most methods ignore orgId, user and clientMachine
 * and hand off to static helpers or the server configuration. The exceptions are
 * GetServerInstanceId and ExecuteAdminCommand, which pass orgId on. InitService and
 * ShutdownService do no work. The web admin lookup is the only method with its own decisions:
 * whether the tool runs, whether it uses HTTPS, and whether the caller counts as local.
 */
using System;
using System.Text.Json.Nodes;

using PlasticPipe.Certificates;
using PlasticPipe.Server;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.CM.Server.AdminCommands;
using Codice.CM.Server.Encryption;
using Codice.CM.Server.Locator;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public class InfoHandler : IChain, IServerInfoHandler, ICmService
    {
        public void Chain(
            object dst,
            string interfaceName)
        {
            // Only the first handler offered under this interface name is kept, and later calls
            // leave mChained unchanged.
            if ((interfaceName == "IServerInfoHandler") && (mChained == null))
                mChained = (IServerInfoHandler)dst;
        }

        public void InitService()
        {
        }

        public void ShutdownService()
        {
        }

        public object GetServerInstanceId(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            return ServerId.GetServerId(orgId);
        }

        public long GetUtcTimestamp(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            return SystemDateTime.GetFullTimestamp();
        }

        public DataPacket NetworkBenchmarkDownload(
            uint orgId,
            int packetSizeInMBytes,
            SEID user,
            string clientMachine)
        {
            // The packet is built at the requested size in megabytes, and the client times how
            // long it takes to download.
            DataPacket result =
                DataPacket.GetIOStatsDataPacket(packetSizeInMBytes);

            return result;
        }

        /// <summary>
        /// The uploaded packet is accepted and discarded, so the client only gets the call's
        /// return.
        /// </summary>
        public void NetworkBenchmarkUpload(
            uint orgId,
            DataPacket dataPacket,
            SEID user,
            string clientMachine)
        {
        }

        public LicenseData GetLicenseData(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            return SecurityManager.License.LicenseManagerFactory
                .Get().GetLicense(true);
        }

        public void UpdateLicense(
            uint orgId,
            byte[] licenseData,
            SEID user,
            string clientMachine)
        {
            SecurityManager.License.LicenseManagerFactory
                .Get().UpdateLicense(licenseData);
        }

        public void SetServerEncryption(
                uint orgId,
                string server,
                Codice.CM.Common.EnumCompressionType encryption,
                string password,
                SEID user,
                string clientMachine)
        {
            DataCryptoServiceProvider.SetServerEncryption(
                server, encryption, password);
        }

        public void InstallServerCertificate(
            uint orgId,
            PlasticCertInfo cert,
            bool addToStore,
            SEID user,
            string clientMachine)
        {
            ServerCertificateInstaller.InstallServerCertificate(cert, addToStore);
        }

        public string ExecuteAdminCommand(
            uint orgId,
            string command,
            SEID user,
            string clientMachine)
        {
            // Only orgId and the command text reach the executor, and the caller's identity is not
            // forwarded.
            return AdminCommandExecutor.ExecuteCommand(orgId, command);
        }

        public WebadminAddress GetWebadminPortAndProtocol(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            // A null result means no address is reported: either the tool is off, or it uses plain
            // HTTP and the caller is not local.
            if (!ServerConf.Get().StartWebAdminTool())
                return null;

            ServerPublicAccessInfo publicInfo =
                ServerConf.Get().GetServerPublicAccessInfo();

            // An HTTPS port is returned to any caller, without checking where the caller connects
            // from.
            if (publicInfo.IsWebAdminHttps)
                return new WebadminAddress(publicInfo.WebAdminPort, true);

            // A plain HTTP port is only revealed to local callers. If no method call is registered
            // on this thread, the caller cannot be identified, so null is returned.
            if (!CallLog.TryGetMethodCallRegisteredOnCurrentThread(out PlasticMethodCall methodCall))
                return null;

            if (methodCall.IsLocalOnlyPort || IsLocalAddress(methodCall.ClientAddress))
                return new WebadminAddress(publicInfo.WebAdminPort, false);

            return null;
        }

        public string GetCustomClientMessage(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            return ServerConf.Get().GetCustomClientMessage();
        }

        static bool IsLocalAddress(string address)
        {
            // The address is matched case-insensitively against loopback names, the configured
            // server name and this machine's name.
            return address.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || address.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
                || address.Equals("::1", StringComparison.OrdinalIgnoreCase)
                || address.Equals(ServerConf.Get().GetServerName(), StringComparison.OrdinalIgnoreCase)
                || address.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        IServerInfoHandler mChained;

        static readonly ILog mOperationsLog = LogManager.GetLogger("Operations");
    }
}
