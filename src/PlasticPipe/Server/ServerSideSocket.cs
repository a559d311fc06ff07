/*
 * Wraps an accepted socket for the server side of the protocol: it numbers each connection, checks
 * whether the peer is still there, and builds the stream stack used for reading and writing.
 * CreateNetworkStream puts a TrafficControlStream over the raw NetworkStream, and the byte and
 * time counters read from that layer, so they need CreateNetworkStream to have run first. Close
 * marks the socket closed, after which IsAlive reports false.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;

using Codice.LogWrapper;
using Codice.Utils;

namespace PlasticPipe.Server
{
    public class ServerSideSocket : IServerSideSocket
    {
        public ServerSideSocket(Socket socket)
        {
            mSocket = socket;
            // Ids come from one counter shared by all instances, so the first socket gets 1.
            mSocketId = Interlocked.Increment(ref ConnectionCount);
            // Kept so RestoreReceiveTimeout can undo SetSmallReceiveTimeout.
            mDefaultReceiveTimeout = mSocket.ReceiveTimeout;
        }

        void IServerSideSocket.BeginReceive(byte[] buffer, AsyncCallback OnMessageReceived)
        {
            // Asks for zero bytes, so this receive takes no data from the socket and the callback
            // is the signal to read.
            mSocket.BeginReceive(buffer, 0, 0, SocketFlags.None, OnMessageReceived, null);
        }

        void IServerSideSocket.EndReceive(IAsyncResult ar, out SocketError errorCode)
        {
            mSocket.EndReceive(ar, out errorCode);
        }

        bool IServerSideSocket.IsAlive()
        {
            if (mIsClosed)
                return false;

            // Poll with a zero timeout returns at once. It reports readable both when data is
            // waiting and when the peer has closed, so Available tells the two cases apart.
            bool readError = mSocket.Poll(0, SelectMode.SelectRead);
            bool noData = (mSocket.Available == 0);
            //Remote peer has gracefully close the connection
            if (readError && noData)
                return false;
            return true;
        }

        /// <summary>
        /// Caches the address after the first success; a remote end point that is not an IPEndPoint
        /// returns null and is tried again on the next call.
        /// </summary>
        IPAddress IServerSideSocket.GetClientAddress()
        {
            if (mIPAddress != null)
                return mIPAddress;

            IPEndPoint endPoint = mSocket.RemoteEndPoint as IPEndPoint;
            if (endPoint == null)
                return null;

            mIPAddress = endPoint.Address;
            return endPoint.Address;
        }

        string IServerSideSocket.GetLocalEndPoint()
        {
            try
            {
                IPEndPoint endPoint = mSocket.LocalEndPoint as IPEndPoint;
                if (endPoint == null)
                    return string.Empty;

                return endPoint.Address + ":" + endPoint.Port;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Can't retrieve local end point. {0}", ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Each call builds a new stack, replacing the previous stack and its traffic layer.
        /// </summary>
        StreamStack IServerSideSocket.CreateNetworkStream()
        {
            mStreamStack = new StreamStack();
            mStreamStack.Stack(new NetworkStream(mSocket));

            mTrafficStream = new TrafficControlStream(mStreamStack.Top());

            mStreamStack.Stack(mTrafficStream);

            return mStreamStack;
        }

        long IServerSideSocket.GetReadBytes()
        {
            return mTrafficStream.GetReadBytes();
        }

        long IServerSideSocket.GetWrittenBytes()
        {
            return mTrafficStream.GetWrittenBytes();
        }

        long IServerSideSocket.GetReadTime()
        {
            return mTrafficStream.GetReadTime();
        }

        long IServerSideSocket.GetWriteTime()
        {
            return mTrafficStream.GetWriteTime();
        }

        /// <summary>
        /// Repeated calls return early, so the socket is shut down and closed only once.
        /// </summary>
        void IServerSideSocket.Close()
        {
            if (mIsClosed)
                return;

            mIsClosed = true;

            if (!PlatformIdentifier.IsWindows())
                mSocket.Shutdown(SocketShutdown.Both);

            mSocket.Close();
        }

        /// <summary>
        /// Searches the stack for an SslStream and, when it finds one, appends its protocol, as in
        /// "tcp/Tls12"; otherwise it returns plain "tcp".
        /// </summary>
        string IServerSideSocket.GetUnderlyingProtocol()
        {
            SslStream sslStream = mStreamStack.GetStream(typeof(SslStream)) as SslStream;
            if (sslStream != null)
                return "tcp/" + sslStream.SslProtocol.ToString();

            return "tcp";
        }

        long IServerSideSocket.GetSocketId()
        {
            return mSocketId;
        }

        internal void SetSmallReceiveTimeout()
        {
            // ReceiveTimeout is in milliseconds, so blocking reads give up after 50 ms.
            mSocket.ReceiveTimeout = 50;
        }

        internal void RestoreReceiveTimeout()
        {
            mSocket.ReceiveTimeout = mDefaultReceiveTimeout;
        }

        readonly Socket mSocket;
        readonly int mDefaultReceiveTimeout;

        readonly long mSocketId;

        static long ConnectionCount = 0;

        StreamStack mStreamStack;
        TrafficControlStream mTrafficStream;

        IPAddress mIPAddress;
        bool mIsClosed;

        static readonly ILog mLog = LogManager.GetLogger("PlasticPipe");
    }
}
