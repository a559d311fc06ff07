/*
 * Declares server-wide administration calls: the instance id and timestamp, the license,
 * encryption and certificate setup, admin commands, the webadmin address, the custom client
 * message and a network benchmark. None of them takes a RepId or a trId. Each takes orgId first
 * and user and clientMachine last.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.Certificates;

namespace Codice.CM.Interfaces
{
    public interface IServerInfoHandler : Codice.CM.Server.ICmService
    {
        /// <summary>
        /// Returns an object rather than a typed id, so callers have to cast the result before
        /// using it as a specific type.
        /// </summary>
        object GetServerInstanceId(
            uint orgId,
            SEID user,
            string clientMachine);

        long GetUtcTimestamp(
            uint orgId,
            SEID user,
            string clientMachine);

        void UpdateLicense(
            uint orgId,
            byte[] licenseData,
            SEID user,
            string clientMachine);

        LicenseData GetLicenseData(
            uint orgId,
            SEID user,
            string clientMachine);

        void SetServerEncryption(
            uint orgId,
            string server,
            EnumCompressionType encryption,
            string password,
            SEID user,
            string clientMachine);

        void InstallServerCertificate(
            uint orgId,
            PlasticCertInfo cert,
            bool addToStore,
            SEID user,
            string clientMachine);

        string ExecuteAdminCommand(
            uint orgId,
            string command,
            SEID user,
            string clientMachine);

        WebadminAddress GetWebadminPortAndProtocol(
            uint orgId,
            SEID user,
            string clientMachine);

        string GetCustomClientMessage(
            uint orgId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// The benchmark is a pair of calls. The download call takes packetSizeInMBytes and returns
        /// a DataPacket, and the upload call takes a DataPacket in the other direction.
        /// </summary>
        DataPacket NetworkBenchmarkDownload(
            uint orgId,
            int packetSizeInMBytes,
            SEID user,
            string clientMachine);

        void NetworkBenchmarkUpload(
            uint orgId,
            DataPacket dataPacket,
            SEID user,
            string clientMachine);
    }
}
