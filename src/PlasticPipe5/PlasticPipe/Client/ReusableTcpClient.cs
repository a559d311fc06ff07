/*
 * A TcpClient that connects to a host, turns on TCP keep-alive probes and remembers the host name.
 * Before connecting, a fast path is enabled only for cloud-edition local servers. IsAlive gives a
 * non-blocking check that can be made before the connection is reused.
 */
using System;
using System.Net.Sockets;

using PlasticPipe5.Codice.LogWrapper;

namespace PlasticPipe5.PlasticPipe.Client
{
    public class ReusableTcpClient : TcpClient
    {
        public static ReusableTcpClient ConnectTo(string host, int port)
        {
            ReusableTcpClient result = new ReusableTcpClient();

            // The fast path is applied to the raw socket before Connect is called.
            if (PlasticServer.IsCloudEditionLocalServer(host))
                EnableTcpFastPath.Enable(result.Client);

            result.Connect(host, port);
            result.KeepAlive();

            result.mHost = host;

            return result;
        }

        /// <summary>
        /// A zero timeout makes Poll return at once; SelectRead is true when data is waiting or the
        /// peer has closed or reset the connection, so either case reports false here.
        /// </summary>
        public bool IsAlive()
        {
            return !(Client.Poll(0, SelectMode.SelectRead));
        }

        internal string Host
        {
            get { return mHost; }
        }

        /// <summary>
        /// Any failure is logged as a warning and swallowed, so ConnectTo still returns a connected
        /// client without custom keep-alive timing.
        /// </summary>
        void KeepAlive()
        {
            try
            {
                //the original keep alive options are
                // 2 hours, and then 1 second
                // Keep-Alive value must not exceed 30 000 milliseconds (30 sec)

                byte[] keepAliveValues =
                    GetKeepAliveOptions(true, 30000, 15000);

                byte[] outValue = BitConverter.GetBytes(0);

                Client.IOControl(
                    IOControlCode.KeepAliveValues, keepAliveValues, outValue);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "Keep alive cannot be set because it's not supported. Error:{0} {1}",
                    ex.Message,
                    ex.StackTrace);
            }
        }

        /// <summary>
        /// Builds three 32-bit unsigned values in machine byte order: on/off flag at offset 0, idle
        /// time before the first probe in milliseconds at offset 4, and probe interval in
        /// milliseconds at offset 8.
        /// </summary>
        byte[] GetKeepAliveOptions(
            bool enabled, int keepAliveTime, int keepAliveInterval)
        {
            byte[] bytes = new byte[12];
            BitConverter.GetBytes((uint)(enabled ? 1 : 0)).CopyTo(bytes, 0);
            BitConverter.GetBytes((uint)keepAliveTime).CopyTo(bytes, 4);
            BitConverter.GetBytes((uint)keepAliveInterval).CopyTo(bytes, 8);

            return bytes;
        }

        string mHost;

        static readonly ILog mLog = LogManager.GetLogger("Channel");
    }
}
