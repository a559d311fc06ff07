using System;
using System.IO;
using System.Net.Sockets;

namespace PlasticPipe5.PlasticPipe.Client
{
    class PlasticTcpConnection : IClientConnection
    {
        internal static PlasticTcpConnection Create(
            HostConnectionPool pool, ReusableTcpClient client, bool bUseSSL)
        {
            PlasticTcpConnection result = new PlasticTcpConnection(
                pool, client);

            if (bUseSSL)
            {
                // Create connects TLS to the client's own host, while CreateSsl takes a separate
                // host name for the handshake.
                result.ConnectSsl(client, client.Host);
                return result;
            }

            result.CreateStream();
            return result;
        }

        internal static PlasticTcpConnection CreateSsl(
            HostConnectionPool pool, ReusableTcpClient client, string remoteHost)
        {
            PlasticTcpConnection result = new PlasticTcpConnection(
                pool, client);

            result.ConnectSsl(client, remoteHost);
            return result;
        }

        /// <summary>
        /// Records how long the TLS handshake took in milliseconds, exposed by GetAuthSslTime.
        /// </summary>
        protected void ConnectSsl(ReusableTcpClient client, string connectionHostname)
        {
            int iOrigTick = Environment.TickCount;

            // TLS is layered over the traffic-counting stream, so the byte counts include the
            // encrypted traffic.
            mStream = ConnectClientSsl.Connect(
                mTrafficControlStream, connectionHostname, false);

            mAuthSslTime = Environment.TickCount - iOrigTick;
        }

        protected void CreateStream()
        {
            // Without TLS, a BufferedStream over the counting stream is used.
            mStream = new BufferedStream(mTrafficControlStream);
        }

        bool mCanceled = false;
        int mAuthSslTime = 0;

        protected PlasticTcpConnection(
            HostConnectionPool pool, ReusableTcpClient client)
        {
            mPool = pool;
            mClient = client;
            mControlTime = DateTime.Now;
            mBuffer = new byte[BufferSize];

            // Every stream handed to callers sits on top of this counter, so GetReadBytes and
            // GetWrittenBytes report all traffic.
            mTrafficControlStream = new TrafficControlStream(
                client.GetStream());
        }

        Stream IClientConnection.GetStream()
        {
            return mStream;
        }

        DateTime IClientConnection.GetControlTime()
        {
            return mControlTime;
        }

        void IClientConnection.SetControlTime(DateTime controlTime)
        {
            mControlTime = controlTime;
        }

        byte[] IClientConnection.GetBuffer()
        {
            return mBuffer;
        }

        bool IClientConnection.IsAlive()
        {
            // A canceled connection is never reported alive and is never given back to the pool by
            // Release.
            if (mCanceled)
                return false;

            return mClient.IsAlive();
        }

        void IClientConnection.Release()
        {
            if (mCanceled)
                return;

            mPool.ReleaseConnection(this);
        }

        long IClientConnection.GetReadBytes()
        {
            return mTrafficControlStream.GetReadBytes();
        }

        long IClientConnection.GetWrittenBytes()
        {
            return mTrafficControlStream.GetWrittenBytes();
        }

        void IClientConnection.Cancel()
        {
            // The pool is told first, then the flag is set so a later Release is ignored.
            mPool.CancelConnection(this);
            mCanceled = true;
        }

        internal int GetAuthSslTime()
        {
            return mAuthSslTime;
        }

        const int BufferSize = 1000;

        HostConnectionPool mPool;
        DateTime mControlTime;

        protected Stream mStream;
        protected ReusableTcpClient mClient;

        byte[] mBuffer;

        protected TrafficControlStream mTrafficControlStream;
    }
}
