/*
 * Client side of a tube connection. It opens TCP through ReusableTcpClient and wraps it in an
 * SslStream checked by TubeSslCertificateValidator. It then exposes a reader and a writer over
 * that stream. Connect must run before Reader or Writer is used, since both wrap mSslStream on
 * first access and are reused after that. Read0Bytes lets callers probe the socket with a timeout.
 */
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;
using Codice.Utils;

using PlasticPipe.Client;

namespace PlasticPipe.Tube
{
    public class TubeTcpClient
    {
        internal SslStream SslStream { get { return mSslStream; } }
        public BinaryReader Reader
        {
            get
            {
                if (mBinaryReader == null)
                    mBinaryReader = new BinaryReader(mSslStream);

                return mBinaryReader;
            }
        }

        public PlasticBinaryWriter Writer
        {
            get
            {
                if (mBinaryWriter == null)
                    mBinaryWriter = new PlasticBinaryWriter(mSslStream);

                return mBinaryWriter;
            }
        }

        public void Connect(
            IPAddress ipAddress,
            int port,
            string host,
            int connTimeoutMillisec)
        {
            mReusableTcpClient = ReusableTcpClient.ConnectTo(
                ipAddress, port, host, connTimeoutMillisec);

            // Disables Nagle's algorithm so small protocol packets are sent at once.
            mReusableTcpClient.Client.NoDelay = true;

            // The true argument leaves the network stream open when the SslStream is disposed;
            // Close shuts the TCP client itself.
            mSslStream = new SslStream(
                mReusableTcpClient.GetStream(),
                true,
                new RemoteCertificateValidationCallback(
                TubeSslCertificateValidator.Validate));
            
            // The host is the name checked against the server certificate. Revocation is checked
            // only for the default tube server.
            mSslStream.AuthenticateAsClient(
                targetHost: host,
                clientCertificates: null,
                EnableSslProtocols.All,
                checkCertificateRevocation: host == TubeConstants.DefaultTubeServer);

            mLog.DebugFormat("Negotiated SSL connection using protocol {0}", mSslStream.SslProtocol);
        }

        public void Close()
        {
            if (mReusableTcpClient != null && mReusableTcpClient.Connected)
                mReusableTcpClient.Close();

            // The writer is closed only on Windows; the reader is closed on every platform.
            if (mBinaryWriter != null && PlatformIdentifier.IsWindows())
                mBinaryWriter.Close();

            if (mBinaryReader != null)
                mBinaryReader.Close();
        }

        internal bool IsSocketAlive()
        {
            return mReusableTcpClient.IsAlive();
        }

        /// <summary>
        /// Sets the receive timeout for this call and does a zero-length receive. A normal return
        /// gives Ok and a timeout gives Timedout. Other socket errors are logged and rethrown. The
        /// previous timeout is restored in every case.
        /// </summary>
        internal ReadResult Read0Bytes(int timeoutMillisec)
        {
            byte[] readBytes = new byte[10];
            int currentReceiveTimeout = mReusableTcpClient.ReceiveTimeout;

            try
            {
                mReusableTcpClient.ReceiveTimeout = timeoutMillisec;
                mReusableTcpClient.Client.Receive(readBytes, 0, 0, SocketFlags.None);
                return ReadResult.Ok;
            }
            catch (SocketException ex)
            {
                if (ex.SocketErrorCode == SocketError.TimedOut)
                    return ReadResult.Timedout;

                mLog.DebugFormat("Read0Bytes. SocketException: {0}. ErrorCode: {1}",
                    ex.Message, ex.SocketErrorCode);

                throw;
            }
            finally
            {
                mReusableTcpClient.ReceiveTimeout = currentReceiveTimeout;
            }
        }

        internal enum ReadResult
        {
            Ok,
            Timedout
        }

        BinaryReader mBinaryReader;
        PlasticBinaryWriter mBinaryWriter;
        ReusableTcpClient mReusableTcpClient;
        SslStream mSslStream;

        static ILog mLog = LogManager.GetLogger("Tube");
    }
}
