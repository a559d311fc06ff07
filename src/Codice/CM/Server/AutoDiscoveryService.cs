/*
 * Answers network discovery probes over UDP. Start runs DoListen on a new thread, which binds to
 * AUTODISCOVERY_PORT on all interfaces and handles datagrams one at a time. A datagram equal
 * byte-for-byte to GET_VERSION_COMMAND gets one ACK per configured plain or SSL port, and any
 * other datagram gets a NAK. Stop and the listener share mLock, mbFinished and mUdpSocket. Stop
 * sets the flag and closes the socket, which makes the pending receive fail. The listener's catch
 * then sees the flag and ends quietly instead of warning.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.InstallationInfo;

namespace Codice.CM.Server
{
    internal class AutoDiscoveryService
    {
        /// <summary>
        /// A null or empty version fails here, because the version is part of every ACK reply.
        /// </summary>
        public AutoDiscoveryService(string serverVersion)
        {
            if (string.IsNullOrEmpty(serverVersion))
                throw new ArgumentException("serverVersion");

            mServerVersion = serverVersion;
        }

        public void Start()
        {
            // The thread is not marked as background, so it keeps the process alive until Stop
            // closes the socket and the loop ends.
            ThreadStart ts = new(DoListen);
            Thread tr = new(ts);
            tr.Start();
        }

        public void Stop()
        {
            // Setting the flag and closing the socket under one lock makes sure DoListen either
            // sees the flag before storing its socket or stores a socket that Stop will then
            // close.
            lock (mLock)
            {
                mbFinished = true;

                if (mUdpSocket != null)
                {
                    mUdpSocket.Close();
                    mUdpSocket = null;
                }
            }
        }

        /// <summary>
        /// Exceptions from parsing or sending are logged and swallowed, so one bad request does not
        /// stop the listener.
        /// </summary>
        private void ProcessRequest(UdpClient client, byte[] receivedData, IPEndPoint remoteEndPoint)
        {
            mLog.DebugFormat("Received request from {0}", remoteEndPoint.ToString());

            try
            {
                ClientRequest req = GetClientRequest(receivedData);

                if (req != ClientRequest.Version)
                {
                    SendNack(remoteEndPoint, client);
                }
                else
                {
                    SendVersion(
                        remoteEndPoint,
                        client,
                        mServerVersion);
                }
            }
            catch (Exception e)
            {
                mLog.Error("Error listening for discovery service: " + e.Message);
                mLog.Debug(e.StackTrace);

            }
        }

        private void DoListen()
        {
            LoggerSetup.InitLogForAutoDiscoveryThread();

            try
            {
                IPEndPoint localEp = new(IPAddress.Any, AUTODISCOVERY_PORT);

                UdpClient udpSocket = new(localEp);

                // If Stop ran before the bind finished, the new socket is closed here, because
                // Stop could not see it.
                lock (mLock)
                {
                    if (mbFinished)
                    {
                        udpSocket.Close();
                        return;
                    }

                    mUdpSocket = udpSocket;
                }

                mLog.DebugFormat("AutoDiscovery::Service Listening {0}/UDP", AUTODISCOVERY_PORT);

                while (true)
                {
                    UdpReceiveResult result = SafeReceive(mUdpSocket).GetAwaiter().GetResult();

                    // A datagram that arrives after Stop is dropped without a reply.
                    lock (mLock)
                    {
                        if (mbFinished)
                            return;
                    }

                    ProcessRequest(
                        mUdpSocket,
                        result.Buffer,
                        result.RemoteEndPoint);
                }
            }
            catch (Exception e)
            {
                // Closing the socket in Stop makes the receive throw, and the flag separates that
                // normal shutdown from a real bind or receive failure, which is logged as a
                // warning. In both cases the thread ends.
                lock (mLock)
                {
                    if (mbFinished)
                    {
                        mLog.InfoFormat("Auto discovery service is stopping");
                        return;
                    }
                }

                mLog.WarnFormat("Could not setup the discovery server: {0}",
                    e.Message);
            }
        }

        /// <summary>
        /// Logs socket errors with their error code and rethrows them, so the decision whether the
        /// listener stops is left to DoListen's catch.
        /// </summary>
        static async Task<UdpReceiveResult> SafeReceive(UdpClient client)
        {
            try
            {
                return await client.ReceiveAsync();
            }
            catch (SocketException ex)
            {
                mLog.ErrorFormat(
                    "Error trying to receive {0}. Error code: {1}. Retrying",
                    ex.Message, ex.SocketErrorCode);

                throw;
            }
        }

        /// <summary>
        /// A reply is sent for each configured port, so a client can get zero, one or two ACK
        /// datagrams.
        /// </summary>
        private static void SendVersion(
            IPEndPoint remoteEndPoint,
            UdpClient socket,
            string serverVersion)
        {
            mLog.DebugFormat("Discovery from {0}/UDP", remoteEndPoint);

            if (ServerConf.Get().Port != null)
                SendServerAndPort(
                    remoteEndPoint, socket,
                    ServerConf.Get().GetServerName(),
                    ServerConf.Get().Port.Number,
                    serverVersion);

            if (ServerConf.Get().SslPort != null)
                SendServerAndPort(
                    remoteEndPoint, socket,
                    string.Format("ssl://{0}", ServerConf.Get().GetServerName()),
                    ServerConf.Get().SslPort.Number,
                    serverVersion);
        }

        static void SendServerAndPort(
            IPEndPoint remoteEndPoint,
            UdpClient socket,
            string serverName,
            long port,
            string serverVersion)
        {
            Encoding enc = Encoding.UTF8;

            // The reply is a single space-separated UTF-8 line: "ACK", the server name, the port
            // number, the server version and a fixed trailing word. For example, server "host" and
            // port 8087 give "ACK host 8087 <version> ...".
            byte[] buffer = enc.GetBytes(
                string.Format(
                    "ACK {0} {1} {2} {3}",
                    serverName,
                    port,
                    serverVersion,
                    "Plastic"));

            socket.Send(
                buffer, buffer.Length,
                remoteEndPoint);

            mLog.DebugFormat(
                "Answering(ACK) {0} bytes to {1}",
                buffer.Length, remoteEndPoint);
        }

        private static void SendNack(
            IPEndPoint remoteEndPoint,
            UdpClient socket)
        {
            mLog.DebugFormat("Answering(NAK) to {0}", remoteEndPoint);

            byte[] buffer = Encoding.UTF8.GetBytes("NAK");

            socket.Send(buffer, buffer.Length, remoteEndPoint);
        }

        private static ClientRequest GetClientRequest(byte[] receivedData)
        {
            // Only an exact match counts. A prefix of the command or the command with extra bytes
            // after it is an unknown command.
            if (SequenceEqual(receivedData, GET_VERSION_COMMAND))
                return ClientRequest.Version;

            return ClientRequest.UnknownCommand;
        }

        /// <summary>
        /// Compares the sequences element by element and then requires the second one to be
        /// exhausted too. For example, [1,2] against [1,2,9] matches in the loop, but the final
        /// MoveNext still finds 9, so the result is false. Two nulls compare equal through the
        /// reference check, and a single null compares unequal.
        /// </summary>
        private static bool SequenceEqual(IEnumerable<byte> sequence1, IEnumerable<byte> sequence2)
        {
            if (ReferenceEquals(sequence1, sequence2))
                return true;

            if (sequence1 == null || sequence2 == null)
                return false;

            using var enumerator2 = sequence2.GetEnumerator();

            foreach (var item in sequence1)
            {
                if (!enumerator2.MoveNext() || !item.Equals(enumerator2.Current))
                    return false;
            }

            return !enumerator2.MoveNext();
        }

        private UdpClient mUdpSocket;
        /// <summary>
        /// Read and written only under mLock. Once set, it is never cleared, so a stopped service
        /// cannot be restarted.
        /// </summary>
        private bool mbFinished;

        private readonly string mServerVersion;

        private readonly object mLock = new();
        private const int AUTODISCOVERY_PORT = 20000;

        public static readonly byte[] GET_VERSION_COMMAND = new byte[] { 3, 2, 3 };

        static Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("AutodiscoveryServer");
    }
}
