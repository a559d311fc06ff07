/*
 * Decides whether a failed remote call should be retried and, if so, sleeps for that attempt's
 * delay before telling the caller to go ahead. HandleRetry accepts two groups of failures:
 * KnownRecoverableException instances, which KnownRecoverableException.IsKnownRecoverableException
 * builds from TLS end-of-stream errors on dead connections, and socket-level failures classified
 * by HasToHandleSocketException. Several socket cases retry only when the host had a connection
 * recorded through AddRecentConnection within the last 60000 ms, or when a retry is already
 * running. The recent-connection table and the logger are static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using System.IO;

using static PlasticPipe.PlasticProtocol.Client.StartSsl;
using static PlasticPipe.PlasticProtocol.Client.CapabilityNegotiation;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;

namespace PlasticPipe.Client
{
    public static class InvokeMethodRetry
    {
        /// <summary>
        /// Read and Write are handled identically here; only DontRetry changes the outcome.
        /// </summary>
        public enum RetryType
        {
            DontRetry,
            Read,
            Write
        }

        public static bool HandleRetry(
            RetryType retryType,
            Exception e,
            string methodUrl,
            PlasticServer server,
            DnsResolveNameToIp dnsNameToIp,
            uint retryCount)
        {
            if (retryType == RetryType.DontRetry)
                return false;

            // A retryCount above zero means this failure happened during a retry, which makes the
            // recent-connection check further down pass automatically.
            if (!IsKnownRecoverableException(methodUrl, e, retryCount != 0)
                && !HasToHandleSocketException(methodUrl, e, server, retryCount != 0, dnsNameToIp))
            {
                return false;
            }

            // Delay in ms per attempt, indexed by retryCount: attempt 0 waits 2000 and attempt 3
            // waits 10000. Ten entries allow ten retries totalling 29000 ms of sleep; at
            // retryCount 10 the call gives up.
            int[] waitingTimeArray = { 2000, 5000, 1000, 10000, 1000, 2000, 1000, 1000, 5000, 1000 };
            if (retryCount >= waitingTimeArray.Length)
            {
                mLog.InfoFormat(
                    "{0} retried {1} times and still can't connect. Failing. {2}",
                    methodUrl, retryCount, e.Message);

                return false;
            }

            mLog.InfoFormat(
                "{0} waiting {1} ms before retrying the connection",
                methodUrl, waitingTimeArray[retryCount]);

            // Blocks the calling thread; a true result tells the caller to repeat the call.
            Thread.Sleep(waitingTimeArray[retryCount]);
            return true;
        }

        public static void NotifySuccess(
            string methodUrl,
            uint retryCount)
        {
            mLog.InfoFormat(
                    "{0} success after {1} retries",
                    methodUrl, retryCount);
        }

        /// <summary>
        /// Records the host as reached now; later socket failures for that host within 60000 ms
        /// count as retryable.
        /// </summary>
        public static void AddRecentConnection(string host)
        {
            mRecentConnections.Add(host);
        }

        static bool IsKnownRecoverableException(
            string methodUrl, Exception e, bool bRetryInProgress)
        {
            KnownRecoverableException recoverableException =
                e as KnownRecoverableException;

            // Only the type is checked; what counts as recoverable is decided where the exception
            // is built.
            if (recoverableException == null)
                return false;

            mLog.WarnFormat(
                "Recoverable error detected{0}: {1}. Will retry {2}",
                bRetryInProgress ?
                    " while a retry was still in progress" : string.Empty,
                recoverableException.Message, methodUrl);

            if (recoverableException.InnerException != null)
            {
                mLog.ErrorFormat("Recoverable error's inner exception: {0}",
                    recoverableException.InnerException.GetType());
                mLog.DebugFormat("Recoverable error's StackTrace: {0}",
                    recoverableException.InnerException.StackTrace);
            }

            return true;
        }

        static bool HasToHandleSocketException(
            string methodUrl,
            Exception e,
            PlasticServer server,
            bool bRetryInProgress,
            DnsResolveNameToIp dnsNameToIp)
        {
            // The StartSsl and end-of-stream checks run on the exception as thrown, before the
            // unwrapping below, so these types are recognised only at the top level.
            if (e is PlasticPipe.PlasticProtocol.Client.StartSsl.StartSslException)
            {
                //In case of StartSslException sometimes we abort the connection because
                //retrying shouldn't happen (most likely the server is not accepting the
                //certificate). Connecting to the cloud sometimes happens and the server
                //has already ssl enabled. The client first connects and tries to start ssl
                //when already connected, the client receives a connection reset and tries
                //to start ssl in the server, because the cloud doesn't support it, this
                //exception is thrown. The subsequent retry works since the client detects
                //that the server has ssl enabled.
                bool isCloud = server.IsCloud;
                mLog.DebugFormat(
                    "HasToHandleSocketException. StartSslException caught.{0} retry: {1}.",
                    isCloud ? "Will" : "Aborting", methodUrl);
                // Only cloud servers retry this case; for any other server the failure is final.
                return isCloud;
            }

            if (e is PlasticBinaryReader.EofException)
            {
                mLog.DebugFormat("HasToHandleSocketException. EofException caught.Will retry: {0}", methodUrl);
                return true;
            }

            AggregateException aggregateException = e as AggregateException;

            if (aggregateException != null)
            {
                mLog.DebugFormat(
                    "HasToHandleSocketException. AggregateException caught. Inner exception is of type {0}. Examining that instead.",
                    aggregateException.InnerException.GetType());

                // Only the first inner exception is examined; any others are ignored.
                e = aggregateException.InnerException;
            }

            // An IOException counts only when it wraps a SocketException, which then replaces it
            // for the socket checks below; an AggregateException holding such an IOException is
            // unwrapped twice.
            if (e is IOException)
            {
                if (!(e.InnerException is SocketException))
                {
                    mLog.DebugFormat(
                        "HasToHandleSocketException. IOException doesn't wrap a SocketException: {0}. Aborting retry",
                        e.Message);

                    return false;
                }

                e = e.InnerException;
            }

            if (e is CannotNegotiateException)
            {
                //We MUST respect the retry although that means the GetClient after the
                //connection was established and probably opened the repo and the r push fails,
                //client side it throws a CannotNegotiateException with an empty message. We
                //lack of info on the server-side to understand the error reasons of the
                //failoure.

                mLog.DebugFormat(
                    "HasToHandleSocketException. CannotNegotiateException caught.Will check retry: {0}",
                    methodUrl);

                // Retried only if the host connected recently or a retry is already running.
                return IsLastConnectionRecent(
                    server.Host,
                    methodUrl,
                    mRecentConnections,
                    bRetryInProgress);
            }

            if (!(e is SocketException))
            {
                // These fragments are matched case-sensitively against the message of any
                // non-socket exception, so shutdowns reported without a SocketException can still
                // be retried.
                if (e.Message.IndexOf("The socket has been shut down") >= 0 ||
                    e.Message.IndexOf("connection reset by peer") >= 0)
                {
                    mLog.DebugFormat(
                        "HasToHandleSocketException. Exception is not a SocketException but a 'socket shutdown' has been detected. Probably the connection is super slow and we decide to retry. Actual exception is {0}: {1}",
                        e.GetType(), e.Message);
                    return true;
                }

                mLog.DebugFormat(
                    "HasToHandleSocketException. Exception is not a SocketException: {0}. Aborting retry",
                    e.Message);

                return false;
            }

            SocketError socketError =
                (e as SocketException).SocketErrorCode;

            mLog.DebugFormat(
                "HasToHandleSocketException. SocketError: {0}. Exception: {1}",
                socketError, e.Message);

            // Aborted and reset connections always retry, however old the last connection is.
            if (socketError == SocketError.ConnectionAborted)
                return true;

            if (socketError == SocketError.ConnectionReset)
                return true;

            // When the resolver reports that the host's IP changed, the failure is retried without
            // the recency check.
            if (dnsNameToIp != null && dnsNameToIp.IpChanged(server.Host))
                return true;

            // Any other socket error falls back to the recent-connection rule.
            return IsLastConnectionRecent(
                server.Host,
                methodUrl,
                mRecentConnections,
                bRetryInProgress);
        }

        static bool IsLastConnectionRecent(
            string server, string methodUrl, RecentConnections recentConnections, bool bRetryInProgress)
        {
            // A retry in progress always passes without consulting the table.
            if (bRetryInProgress)
            {
                // If a retry is in progress then ResolveDnsName has less than 1 ms so it does not make sense to validate it
                // (and it would fail). We don't want to lose the SESSION expired message = we retry.
                return true;
            }

            bool contains = recentConnections.Contains(server);

            if (!contains)
                mLog.DebugFormat(
                    "{0}. Host not found but won't retry because the last successful connection is too old",
                    methodUrl);

            return contains;
        }

        /// <summary>
        /// Stores, per host, the Environment.TickCount of the last recorded connection, guarded by
        /// its own lock because the single instance is shared statically.
        /// </summary>
        class RecentConnections
        {
            internal void Add(string server)
            {
                lock (mLock)
                {
                    if (mConnectionsCreationTicks.ContainsKey(server))
                    {
                        // A repeated add refreshes the timestamp rather than adding a second
                        // entry.
                        mConnectionsCreationTicks[server] = Environment.TickCount;
                        return;
                    }

                    mConnectionsCreationTicks.Add(server, Environment.TickCount);
                }
            }

            internal bool Contains(string server)
            {
                lock (mLock)
                {
                    if (!mConnectionsCreationTicks.TryGetValue(server, out long ageTicks))
                        return false;

                    // Example: a host added at tick 1000 and checked at tick 41000 gives 40000 ms,
                    // within the 60000 ms range, so it counts as recent; checked at tick 71000 the
                    // difference is 70000 and it does not.
                    long tickDifference = Environment.TickCount - ageTicks;

                    if (tickDifference >= RecentConnectionRange)
                        mLog.InfoFormat("The connection to server {0} was not used during {1} ms", server, tickDifference);

                    return tickDifference <= RecentConnectionRange;
                }
            }

            const long RecentConnectionRange = 60000;
            readonly object mLock = new object();
            readonly Dictionary<string, long> mConnectionsCreationTicks = new Dictionary<string, long>();
        }

        static RecentConnections mRecentConnections = new RecentConnections();
        static ILog mLog = LogManager.GetLogger("InvokeMethodRetry");
    }

    /// <summary>
    /// Marks failures that HandleRetry retries without going through the socket classification.
    /// </summary>
    public class KnownRecoverableException : Exception
    {
        public KnownRecoverableException(
            string message, Exception innerException) :
            base(message, innerException)
        {
        }

        /// <summary>
        /// Runs the known detectors in turn; the only one is the TLS end-of-stream case, and on a
        /// false result the out value is null.
        /// </summary>
        public static bool IsKnownRecoverableException(
            Exception ex,
            PlasticPipe.PlasticProtocol.Client.ClientTransport.IPlasticProtocolClientConnection conn,
            out KnownRecoverableException recoverableException)
        {
            if (IsEofInEnsureFullTlsFrameAsyncException(
                    ex, conn, out recoverableException))
            {
                return true;
            }

            //New known recoverable exceptions should be added here if any

            return false;
        }

        static bool IsEofInEnsureFullTlsFrameAsyncException(
            Exception ex,
            PlasticPipe.PlasticProtocol.Client.ClientTransport.IPlasticProtocolClientConnection conn,
            out KnownRecoverableException eofEnsuringFullTlsFrameRecoverableException)
        {
            // Every guard must pass: an IOException with no inner exception, raised from
            // System.Net.Security, on a connection whose reader stack holds an SslStream and which
            // is no longer alive, with SslStream.EnsureFullTlsFrameAsync as the topmost stack
            // frame.
            eofEnsuringFullTlsFrameRecoverableException = null;

            IOException ioException = ex as IOException;

            if (ioException == null)
                return false;

            if (ioException.InnerException != null)
                return false;

            if (ioException.Source != "System.Net.Security")
                return false;

            if (!StreamStack.ContainsSslStream(conn.GetReader()))
                return false;

            if (conn.IsAlive())
                return false;

            // The first line of the stack trace is the frame that threw, so only errors raised
            // directly in EnsureFullTlsFrameAsync qualify.
            string[] lines = ex.StackTrace.Split(new char[] { '\r', '\n' });

            if (!lines[0].Contains("System.Net.Security.SslStream.EnsureFullTlsFrameAsync"))
                return false;

            // The original exception is kept as the inner exception, so HandleRetry can still log
            // its type and stack trace.
            eofEnsuringFullTlsFrameRecoverableException = new KnownRecoverableException(
                "The error happened in the SslStream because" +
                " the server shut down the socket, the error" +
                " is well known and can be retried if needed" ,ex);

            return true;
        }
    }
}
