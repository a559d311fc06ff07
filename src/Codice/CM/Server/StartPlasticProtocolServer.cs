/*
 * Starts the server's network listeners from the network configuration file and the port options
 * given on the command line. Start loads and cleans the endpoint list and merges in the ports.
 * StartEndpoints then builds a TCP or UDT server for each endpoint, attaches an X.509 certificate
 * when the endpoint is secured, starts the server and records it. An endpoint with a bad bind
 * address or a certificate that cannot be loaded is logged and skipped, and the others still
 * start; an unknown transport type throws.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using PlasticPipe.Certificates;
using PlasticPipe.PlasticProtocol.Server;
using PlasticPipe.PlasticProtocol.Server.Stubs;
using static PlasticPipe.PlasticProtocol.Server.ConnectionFromClient;

using Codice.CM.Server.Configuration;
using Codice.Utils;
using Codice.Utils.Buffers;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public static class StartPlasticProtocolServer
    {
        public static List<RunningSocketBasedServer> Start(
            StubList stubList,
            string networkConfFile,
            PortConf port,
            PortConf sslPort,
            PortConf udtPort,
            PortConf sudtPort,
            ICheckNetworkAllowList checkNetworkAllowList,
            IDenyAccessToUser denyAccessToUser,
            AcceptLoopParams acceptLoopParams)
        {
            List<NetworkConfiguration.EndPoint> endPoints =
                NetworkConfiguration.Load(networkConfFile);

            endPoints = CleanNetworkEndPoints.CleanEndPoints(endPoints);

            // The merge changes the list in place and its result is not reassigned, so the same
            // list object is passed on.
            CleanNetworkEndPoints.MergeWithCommandLineOptions(endPoints,
                port, sslPort, udtPort, sudtPort);

            return StartEndpoints(
                stubList,
                endPoints,
                checkNetworkAllowList,
                denyAccessToUser,
                acceptLoopParams);
        }

        /// <summary>
        /// Returns only the servers that were started; skipped endpoints leave the list shorter
        /// than its initial capacity. Every started server shares the stub list, the shared buffer
        /// pool, the allow-list check and the deny check.
        /// </summary>
        internal static List<RunningSocketBasedServer> StartEndpoints(
            StubList aStubList,
            List<NetworkConfiguration.EndPoint> aEndPointList,
            ICheckNetworkAllowList aCheckNetworkAllowList,
            IDenyAccessToUser denyAccessToUser,
            AcceptLoopParams aAcceptLoopParams)
        {
            List<RunningSocketBasedServer> result =
                new List<RunningSocketBasedServer>(aEndPointList.Count);

            foreach (NetworkConfiguration.EndPoint endPoint in aEndPointList)
            {
                IPAddress ipAddress = IPAddress.Any;
                if (HasToParseBindAddress(endPoint.BindTo) &&
                    !IPAddress.TryParse(endPoint.BindTo, out ipAddress))
                {
                    mLog.ErrorFormat(
                        "Port: {0}. Won't start because the BindTo address is " +
                        "wrong: {1}", endPoint.Port, endPoint.BindTo);
                    continue;
                }

                IPlasticProtocolServer server = null;
                switch (endPoint.Type)
                {
                    // Only TCP gets the flag that rejects remote requests and the accept-loop
                    // parameters; UDT is built with just the bind point, the socket settings and
                    // address reuse.
                    case NetworkConfiguration.EndPoint.TransportType.Tcp:
                        server = new ServerBasedOnTcpSocket(
                            aStubList, FlexibleBufferPool.Shared, aCheckNetworkAllowList,
                            denyAccessToUser, new IPEndPoint(ipAddress, endPoint.Port),
                            endPoint.GetSocketSettings(),
                            endPoint.RejectRemoteRequests,
                            endPoint.ReuseAddress,
                            aAcceptLoopParams);
                        break;
                    case NetworkConfiguration.EndPoint.TransportType.Udt:
                        server = new ServerBasedOnUdtSocket(
                            aStubList, FlexibleBufferPool.Shared, aCheckNetworkAllowList,
                            denyAccessToUser, new IPEndPoint(ipAddress, endPoint.Port),
                            endPoint.GetSocketSettings(),
                            endPoint.ReuseAddress);
                        break;
                    default:
                        throw new Exception("Unknown protocol!");
                }

                // Any security type other than None needs a certificate, which is set on the
                // server before Start.
                if (endPoint.Security != NetworkConfiguration.EndPoint.SecurityType.None)
                {
                    System.Security.Cryptography.X509Certificates.X509Certificate cert =
                        LoadCertificateOrCreateSelfSigned(endPoint.SslPfxFile,
                            endPoint.SslPfxFilePassword);

                    // A null certificate skips this endpoint: the server object built above is
                    // neither started nor added to the result.
                    if (cert == null)
                    {
                        mLog.ErrorFormat("Port: {0}. Can't start because can't " +
                                         "load the SSL cert", endPoint.Port);
                        continue;
                    }

                    server.SetCertificate(cert);
                }

                server.Start();

                mLog.InfoFormat(
                    "Listening on Port: {0}. Type: {1}. Security: {2}. BindTo: {3}. " +
                    "RejectRemoteRequests: {4}. Receive timeout: {5} ms. Send timeout: {6} ms. " +
                    "ReceiveBufferSize: {7} bytes. SendBufferSize: {8} bytes. SslPfxFile: {9}. " +
                    "ReuseAddress: {10}",
                    endPoint.Port,
                    endPoint.Type, endPoint.Security, endPoint.BindTo, endPoint.RejectRemoteRequests,
                    endPoint.ReceiveTimeoutMsec, endPoint.SendTimeoutMsec,
                    endPoint.ReceiveBufferSizeBytes, endPoint.SendBufferSizeBytes,
                    endPoint.SslPfxFile, endPoint.ReuseAddress);

                result.Add(new RunningSocketBasedServer(
                    endPoint, server));
            }

            return result;
        }

        internal static System.Security.Cryptography.X509Certificates.X509Certificate
            LoadCertificateOrCreateSelfSigned(
            string sslPfxFile,
            string sslPfxFilePassword)
        {
            // An explicit PFX file takes precedence. A non-empty password goes through
            // CryptoServices.GetDecryptedPassword before loading; an empty one loads with null.
            if (!string.IsNullOrEmpty(sslPfxFile))
            {
                return PfxCertificate.Load(sslPfxFile, string.IsNullOrEmpty(sslPfxFilePassword) ?
                    null : CryptoServices.GetDecryptedPassword(sslPfxFilePassword));
            }

            // Default behavior: check if the certificate is stored into the current directory
            // in case the user doesn't specify by command line the path for the certificate.

            string sslCertificatePath = SelfSignedCertificate.GetFullPathForPfx(
                SELF_SIGNED_CERTIFICATE_FILENAME);

            // Create the self-signed certificate if it doesn't exist yet.
            SelfSignedCertificate.Create(sslCertificatePath);

            // We know what is the password for the certificate created, that's why we're using
            // a static value instead of accessing to settings file and reading it.
            return PfxCertificate.Load(sslCertificatePath, SELF_SIGNED_CERTIFICATE_PASSWORD);
        }

        /// <summary>
        /// Returns false for null, empty or whitespace text and for "any" in any letter case, all
        /// meaning every interface; any other text must then parse as an IP address.
        /// </summary>
        static bool HasToParseBindAddress(string bindTo)
        {
            if (string.IsNullOrWhiteSpace(bindTo))
                return false;

            if (bindTo.ToLower().Equals("any"))
                return false;

            return true;
        }

        const string SELF_SIGNED_CERTIFICATE_FILENAME = "ssl-certificate.pfx";
        internal const string SELF_SIGNED_CERTIFICATE_PASSWORD = "r9sSf31aXt";

        static readonly ILog mLog = LogManager.GetLogger("Daemon");
    }
}
