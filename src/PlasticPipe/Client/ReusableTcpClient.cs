/*
 * Opens a TCP connection to a resolved server address, with an optional connect timeout and TCP
 * keep-alive, and remembers the host name it was opened for. ConnectTo is the entry point. It
 * enables the fast path for local-only hosts before connecting, connects either blocking or with a
 * timeout, and then applies keep-alive settings. A connect that does not finish in time closes the
 * client and throws a SocketException subclass that carries an explanatory message.
 */
using System;
using System.Net;
using System.Net.Sockets;

using Codice.LogWrapper;
using Codice.Utils;

namespace PlasticPipe.Client
{
    public class ReusableTcpClient : TcpClient
    {
        public static ReusableTcpClient ConnectTo(
            IPAddress ipAddress, int port, string host, int connTimeoutMillisec)
        {
            ReusableTcpClient result = new ReusableTcpClient();

            // The fast path is set while the socket is still unconnected, before either connect
            // call.
            if (BuildPlasticServer.IsLocalOnlyServer(host))
            {
                EnableTcpFastPath.Enable(result.Client);
            }

            // A timeout of zero means a plain Connect with no custom limit.
            if (connTimeoutMillisec == 0)
                result.Connect(ipAddress, port);
            else
                result.ConnectWithTimeout(
                    ipAddress, port, host, connTimeoutMillisec);

            result.KeepAlive();

            result.mHost = host;

            return result;
        }

        /// <summary>
        /// A zero-timeout poll reports readable when data is waiting or the peer has closed; any
        /// readable state is reported here as not alive.
        /// </summary>
        public bool IsAlive()
        {
            if (Client.Poll(0, SelectMode.SelectRead))
                return false;

            return true;
        }

        internal string Host { get { return mHost; } }

        /// <summary>
        /// Keep-alive setup is best effort: the first option that throws stops the rest, only a
        /// warning is logged, and the connection is still returned.
        /// </summary>
        void KeepAlive()
        {
            try
            {
                Client.SetSocketOption(
                    SocketOptionLevel.Socket,
                    SocketOptionName.KeepAlive,
                    true);

                //configure KeepAlive to catch closures but also to cope with idle servers (some VPNs
                //close the connections when there's no activity.
                Client.SetSocketOption(
                    SocketOptionLevel.Tcp,
                    SocketOptionName.TcpKeepAliveTime,
                    30);

                //this is supposedly equivallet to .TcpKeepAliveInterval, but no idea what the units are
                Client.SetSocketOption(
                    SocketOptionLevel.Tcp,
                    SocketOptionName.BlockSource,
                    15);
            }
            catch (Exception e)
            {
                mLog.WarnFormat("Keep alive cannot be set because it's not supported. Error:{0} {1}",
                    e.Message, e.StackTrace);
            }
        }

        byte[] GetKeepAliveOptions(bool enabled, int keepAliveTime, int keepAliveInterval)
        {
            byte[] optionInValues = new byte[12];
            BitConverter.GetBytes((uint)(enabled ? 1 : 0)).CopyTo(optionInValues, 0);
            BitConverter.GetBytes((uint)keepAliveTime).CopyTo(optionInValues, 4);
            BitConverter.GetBytes((uint)keepAliveInterval).CopyTo(optionInValues, 8);
            return optionInValues;
        }

        void ConnectWithTimeout(
            IPAddress ipAddress, int port, string host, int timeout)
        {
            // On macOS the name localhost is connected through the IPv4 loopback address instead
            // of the given address.
            if (PlatformIdentifier.IsMac() && host == "localhost")
            {
                ipAddress = IPAddress.Loopback;
            }

            int before = Environment.TickCount;

            IAsyncResult result = BeginConnect(ipAddress, port, null, null);

            // Waits up to timeout ms; EndConnect runs only if the attempt finished in time, and
            // Connected then decides success.
            bool success = result.AsyncWaitHandle.WaitOne(timeout, true);

            if (success)
                EndConnect(result);

            if (!Connected)
            {
                Close();

                // The reported time is the real elapsed time, which can be longer than the
                // configured timeout.
                string msg = string.Format(
                    "Failed to connect to {0}:{1} within the {2} ms timeout. " +
                    "To increase the timeout, set SocketConnectTimeoutMillisec in client.conf. " +
                    "If the timeout happens during push/pull, configure server.conf.",
                    host, port, Environment.TickCount - before);

                mLog.Error(msg);

                throw new PlasticTimeoutSocketException(msg);
            }
        }

        /// <summary>
        /// Being a SocketException, it passes the socket checks in InvokeMethodRetry and is judged
        /// there by its error code.
        /// </summary>
        class PlasticTimeoutSocketException : SocketException
        {
            public PlasticTimeoutSocketException(string message) : base(10060)
            {
                mMessage = message;
            }

            /// <summary>
            /// Overrides Message so logs and callers see the explanation instead of the generic
            /// socket text.
            /// </summary>
            public override string Message
            {
                get
                {
                    return mMessage;
                }
            }

            string mMessage;
        }

        string mHost;

        static readonly ILog mLog = LogManager.GetLogger("ConnectionCreator");
    }
}
