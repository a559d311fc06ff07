using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.Codice.CM.Interfaces
{
    /// <summary>
    /// Server information, benchmarks and license.
    /// </summary>
    public interface IInfoHandler
    {
        /// <summary>
        /// Retrieves the serve instance id.
        /// </summary>
        object GetServerInstanceId();
        /// <summary>
        /// Get the time in UTC format.
        /// </summary>
        long GetUtcTimestamp();

        /// <summary>
        /// Builds a packet of the requested size in megabytes for throughput tests.
        /// </summary>
        DataPacket NetworkBenchmarkDownload(int packetSizeInMBytes);

        void NetworkBenchmarkUpload(DataPacket dataPacket);

        LicenseData GetLicenseData();

        void UpdateLicense(byte[] licenseData);
    }
}
