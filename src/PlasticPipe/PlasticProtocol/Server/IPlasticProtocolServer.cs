using System.Security.Cryptography.X509Certificates;

using PlasticPipe.Server;

namespace PlasticPipe.PlasticProtocol.Server
{
    /// <summary>
    /// One listening endpoint of the plastic protocol.
    /// </summary>
    public interface IPlasticProtocolServer
    {
        void Start();

        void Stop();

        void UpdateSocketSettings(SocketSettings socketSettings);

        /// <summary>
        /// With a certificate set, every connection is authenticated with SSL first.
        /// </summary>
        void SetCertificate(X509Certificate cert);
    }
}
