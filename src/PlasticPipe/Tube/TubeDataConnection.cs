/*
 * Opens client-side data connections through the tube server: a TCP socket to the configured
 * server, SSL authentication, then a handshake that names the target host and returns the host
 * name the server reports. The configuration comes from SetPlasticTubeConfiguration when it has
 * been set; otherwise it is read from the configuration file on every call. On success the caller
 * gets the connected client with its socket still open. Any failure closes the client and
 * rethrows.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;
using PlasticPipe.Client;

namespace PlasticPipe.Tube
{
    public static class TubeDataConnection
    {
        public static void SetPlasticTubeConfiguration(PlasticTubeConfiguration conf)
        {
            mTubeConf = conf;
        }

        /// <summary>
        /// True only after a non-null configuration has been set; a readable configuration file
        /// alone does not count.
        /// </summary>
        public static bool IsConfigured()
        {
            return mTubeConf != null;
        }

        /// <summary>
        /// Throws if no configuration is available, if the connection or SSL authentication fails,
        /// or if the handshake is rejected. remoteHostname is assigned only on success.
        /// </summary>
        public static ReusableTcpClient CreateTubeDataConnection(
            PlasticServer plasticServer,
            int connTimeoutMillisec,
            DnsResolveNameToIp dnsNameToIp,
            out string remoteHostname)
        {
            PlasticTubeConfiguration tubeConfiguration = GetTubeConfiguration();
            CodeTimer slowConnectionTimer = new CodeTimer();

            slowConnectionTimer.Start("total");
            slowConnectionTimer.Start("socketConn");
            // Data links use the configured port, as the control link does.
            ReusableTcpClient tcpClient = ReusableTcpClient.ConnectTo(
                dnsNameToIp.Resolve(tubeConfiguration.Server),
                tubeConfiguration.Port,
                tubeConfiguration.Server,
                connTimeoutMillisec);

            tcpClient.Client.NoDelay = true;
            slowConnectionTimer.Stop("socketConn");

            mLog.InfoFormat("CreateTubeDataConnection to host: {0}. IP: {1}. ",
                tubeConfiguration.Server, dnsNameToIp.Resolve(tubeConfiguration.Server));

            NetworkStream networkStream = new NetworkStream(tcpClient.Client, false);
            SslStream sslStream = new SslStream(
                networkStream,
                false,
                new System.Net.Security.RemoteCertificateValidationCallback(TubeSslCertificateValidator.Validate));

            PlasticBinaryWriter writer = null;
            BinaryReader reader = null;

            try
            {
                slowConnectionTimer.Start("authenticate");
                // Revocation checks, the last argument, are on only for the default server name.
                sslStream.AuthenticateAsClient(
                    tubeConfiguration.Server,
                    null,
                    EnableSslProtocols.All,
                    tubeConfiguration.Server == "tube.example");

                mLog.DebugFormat(
                    "Negotiated SSL connection using protocol {0}",
                    sslStream.SslProtocol);
                slowConnectionTimer.Stop("authenticate");

                writer = new PlasticBinaryWriter(sslStream);
                reader = new BinaryReader(sslStream);

                slowConnectionTimer.Start("handshake");
                remoteHostname = PerformHandshake(tubeConfiguration, plasticServer.Host,
                    reader, writer);

                mLog.InfoFormat(
                    "CreateTubeDataConnection to {0} {1} ms. Connect socket {2} ms. "+
                    "SSL auth {3} ms. Handshake {4} ms. ",
                    plasticServer.Host, slowConnectionTimer.Stop("total"),
                    slowConnectionTimer.Get("socketConn"),
                    slowConnectionTimer.Get("authenticate"),
                    slowConnectionTimer.Stop("handshake"));
            }
            catch
            {
                // The client is closed before rethrowing, so a failed attempt leaves no open
                // socket.
                tcpClient.Close();
                throw;
            }
            finally
            {
                // The streams are closed, but since the NetworkStream does not own the socket,
                // tcpClient stays connected for the caller.
                networkStream.Close();
                sslStream.Close();

                // PlasticFileStream.Close does a file flush which is not needed here.
                // Stream and PlasticFileStream close in Linux and Android aren't the same thing
                if (writer != null && Codice.Utils.PlatformIdentifier.IsWindows())
                    writer.Close();
                if (reader != null)
                    reader.Close();
            }

            return tcpClient;
        }

        /// <summary>
        /// Sends the user, the password and the target host, then expects a data-connection
        /// response. A different type byte or a non-OK result throws through BuildException, which
        /// logs first. On OK, the host name read from the reply is returned.
        /// </summary>
        static string PerformHandshake(
            PlasticTubeConfiguration tubeConfig,
            string host,
            BinaryReader reader,
            PlasticBinaryWriter writer)
        {
            CodeTimer slowConnectionTimer = new CodeTimer();
            slowConnectionTimer.Start("total");

            CreateDataConnPacket createDataConnPacket = CreateDataConnPacket.Build(
                tubeConfig.UserName, tubeConfig.Password, host);

            slowConnectionTimer.Start("SendTubeLogin");
            createDataConnPacket.Write(writer);

            slowConnectionTimer.Stop("SendTubeLogin");

            slowConnectionTimer.Start("WaitForLogin");
            TubeMessagesTypes messageType = (TubeMessagesTypes)reader.ReadByte();
            if (!messageType.Equals(TubeMessagesTypes.CREATE_DATA_CONN_RESP))
                throw BuildException(string.Format(
                    "Can't connect to plastic tube. Unexpected message type {0}", messageType));

            CreateDataConnResponsePacket createDataConnResponsePacket =
                new CreateDataConnResponsePacket();
            createDataConnResponsePacket.Read(reader);

            slowConnectionTimer.Stop("WaitForLogin");

            if (!createDataConnResponsePacket.Result.Equals(TubeResultStatus.OK))
                throw BuildException(string.Format(
                    "Can't establish tube data connection: {0}",
                    createDataConnResponsePacket.ErrorMsg));

            slowConnectionTimer.Stop("total");

            mLog.DebugFormat(
                "TubeDataConnection Handshake {0} ms. SendTubeLogin {1} ms. WaitForLogin {2} ms",
                slowConnectionTimer.Get("total"),
                slowConnectionTimer.Get("SendTubeLogin"),
                slowConnectionTimer.Get("WaitForLogin"));

            return createDataConnResponsePacket.Hostname;
        }

        /// <summary>
        /// The explicitly set configuration wins. Otherwise the file is read again on each call and
        /// never cached, so a missing or malformed file throws CmException on every call.
        /// </summary>
        static PlasticTubeConfiguration GetTubeConfiguration()
        {
            if (mTubeConf != null)
                return mTubeConf;

            PlasticTubeConfiguration result = PlasticTubeConfigurationReader.ReadConfiguration();
            if (result != null)
                return result;

            throw new CmException("TUBE_CONF_UNAVAILABLE");
        }

        /// <summary>
        /// Logs the message and returns the exception without throwing it, so callers write throw
        /// BuildException(...).
        /// </summary>
        static Exception BuildException(string message)
        {
            mLog.Error(message);
            return new Exception(message);
        }

        static ILog mLog = LogManager.GetLogger("Tube");

        /// <summary>
        /// Null until SetPlasticTubeConfiguration is called; being static, it is shared by all
        /// callers.
        /// </summary>
        static PlasticTubeConfiguration mTubeConf;
    }
}
