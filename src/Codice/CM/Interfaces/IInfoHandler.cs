/*
 * Declares server-wide calls that take no RepId: instance id, UTC timestamp, network benchmark
 * transfers, license read and update, encryption settings, certificate installation, admin
 * commands, webadmin address and a custom client message.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.Certificates;

namespace Codice.CM.Interfaces
{
    public interface IInfoHandler
    {
        object GetServerInstanceId();

        long GetUtcTimestamp();

        /// <summary>
        /// The download size is given in megabytes, and the upload sends a DataPacket back.
        /// </summary>
        DataPacket NetworkBenchmarkDownload(
            int packetSizeInMBytes);

        void NetworkBenchmarkUpload(
            DataPacket dataPacket);

        LicenseData GetLicenseData();

        void UpdateLicense(
            byte[] licenseData);

        void SetServerEncryption(
            string server,
            EnumCompressionType encryption,
            string password);

        void InstallServerCertificate(
            PlasticCertInfo cert,
            bool addToStore);

        string ExecuteAdminCommand(
            string command);

        WebadminAddress GetWebadminPortAndProtocol();

        string GetCustomClientMessage();
    }
}
