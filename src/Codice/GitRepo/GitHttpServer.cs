/*
 * Runs an HTTP listener on a background thread that accepts Git requests and hands each one to
 * Server.ServeRPC. Start records the port and launches RunThread. RunThread creates the listener,
 * turns on Basic authentication when GitServerConf asks for it, and serves requests one at a time
 * until the stop flag is set or the listener stops listening. Each request must name an exported
 * repository and, when authentication is on, pass a permission check before it is served, and its
 * response stream is closed on every path. Stop sets the flag, shuts the listener down and waits
 * briefly for the thread, and all of this state lives in static fields.
 */
using System;
using System.Threading;
using System.Net;
using System.IO;
using System.IO.Compression;

using Codice.LogWrapper;
using Codice.GitRepo.Config;
using System.Diagnostics;
using PlasticPipe.Server;
using System.Linq;
using LibGit2Sharp;
using Codice.CM.Common;

namespace Codice.GitRepo
{
    public class GitHttpServer
    {
        /// <summary>
        /// Returns as soon as the thread is launched. Errors in creating or binding the listener
        /// happen on that thread, where RunThread only logs them, so the caller never sees them.
        /// </summary>
        public static void Start(long port)
        {
            mPort = port;
            mThread = new Thread(RunThread);
            // A background thread does not keep the process alive when the process shuts down.
            mThread.IsBackground = true;
            mThread.Start();
        }

        public static void Stop()
        {
            // The flag is set before the early return below, so the loop in RunThread still exits
            // after its current request even when there is no listening listener to close.
            mStop = true;
            // If the listener was never created or is no longer listening, nothing is closed and
            // the thread is not joined.
            if (mListener == null || !mListener.IsListening)
                return;

            // stops the http listener abruptly, and avoid waiting
            // the next connection to stop the loop in the GitServerThread
            mListener.Close();

            try
            {
                // Stop on a listener that Close already disposed can throw
                // ObjectDisposedException. It is logged at warning level so that Abort and the
                // join still run.
                mListener.Stop();
            }
            catch(ObjectDisposedException ex)
            {
                mLog.WarnFormat("GitHttpServer httplistener Stop: already disposed. {0}", ex.Message);
            }

            mListener.Abort();

            // Wait for the thread to stop.
            mThread.Join(100);
            // The reference is dropped even when the 100 ms join timed out and the thread is still
            // running.
            mThread = null;
        }

        private static void RunThread()
        {
            bool bForceAuth;

            // Any exception here ends the serving thread. It is logged and not rethrown, and
            // nothing restarts the loop.
            try
            {
                Codice.LogWrapper.LogManager.SetThreadContextProperty(
                    "ThreadId",
                    "GitHttpServer-" + Thread.CurrentThread.ManagedThreadId);

                mListener = new HttpListener();
                // The setting is read once, when the thread starts, so later configuration changes
                // do not reach the running listener.
                bForceAuth = GitServerConf.GetConfiguration().UseHttpBasicAuthentication;
                if (bForceAuth)
                    mListener.AuthenticationSchemes = AuthenticationSchemes.Basic;
                string sPrefix = string.Format("http://+:{0}/", mPort);
                mListener.Prefixes.Add(sPrefix);

                mLog.DebugFormat(
                    "GitHttpServer going to use prefix [{0}]", sPrefix);

                mListener.Start();

                while (!mStop)
                {
                    // Waits synchronously, so requests are served one after another on this thread
                    // and a slow request delays every request queued behind it.
                    var context = mListener.GetContextAsync().GetAwaiter().GetResult();

                    //the httplistener may be dead now. (if Stop() was invoked)
                    if (!mListener.IsListening)
                    {
                        mLog.Debug("GitHttpServer exiting");
                        break;
                    }

                    ServeRequest(context, bForceAuth);
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in http gitserver thread: {0}", ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
            }
        }

        private static void ServeRequest(
            HttpListenerContext ctx,
            bool bForceAuth)
        {
            // TickCount is in milliseconds. The elapsed time logged at the end is the difference
            // of two readings.
            int iStartMs = Environment.TickCount;

            HttpListenerRequest req = ctx.Request;

            HttpListenerResponse resp = ctx.Response;

            // The user stays null when there is no identity or it is not a Basic identity. When
            // authentication is forced, a null user leads to 401.
            ValidateUser.User user = null;
            if (ctx.User != null)
            {
                HttpListenerBasicIdentity basicIdentity = ctx.User.Identity as HttpListenerBasicIdentity;
                if (basicIdentity != null)
                    user = new ValidateUser.User(basicIdentity.Name, basicIdentity.Password);
            }
                
            try
            {
                mLog.InfoFormat("Request: {0}", req.HttpMethod);

                Stream input = req.InputStream;
                string encoding = req.Headers["Content-Encoding"];
                // Only the exact header value "gzip" wraps the body in a decompressing stream. Any
                // other encoding is passed on unchanged.
                if (encoding == "gzip")
                    input = new GZipStream(req.InputStream, CompressionMode.Decompress);

                // The name comes from the method, raw URL and Host header parsed by GitRequest,
                // and it is needed before either check below can run.
                string repositoryName = GetRepositoryNameFromRequest(req);

                // A repository that is not exported gets 404, the same status as one that does not
                // exist.
                if (!GitServerConf.GetConfiguration().IsExported(repositoryName))
                {
                    mLog.InfoFormat("Request to the not exported repo '{0}'", repositoryName);
                    SetStatusCode(resp, HttpStatusCode.NotFound);
                    return;
                }

                // Permissions are checked only when Basic authentication is configured. Otherwise
                // every exported repository is served without a user.
                if (bForceAuth)
                {
                    HttpStatusCode authStatus = CheckRepositoryPermissions(repositoryName, user);
                    if (authStatus != HttpStatusCode.OK)
                    {
                        SetStatusCode(resp, authStatus);
                        return;
                    }
                }

                // ServeRPC writes the response. Its input may be the gzip wrapper built above
                // rather than the raw request stream.
                Server.ServeRPC(input,
                                resp,
                                req.HttpMethod,
                                req.RawUrl,
                                req.Headers["Host"]);

                mLog.InfoFormat("Request: {0} handled in {1} ms",
                    req.HttpMethod,
                    Environment.TickCount - iStartMs);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unhandled exception in http request. {0}", ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);

                // A CmException with key REP_NOT_FOUND becomes 404. Every other failure becomes
                // 500.
                if (ex is CM.Common.CmException
                 && ((CM.Common.CmException)ex).KeyMessage == "REP_NOT_FOUND")
                {
                    SetStatusCode(resp, System.Net.HttpStatusCode.NotFound);
                    return;
                }

                // SetStatusCode logs instead of throwing when the status can no longer be set, so
                // the finally block still closes the stream.
                SetStatusCode(resp, System.Net.HttpStatusCode.InternalServerError);
            }
            finally
            {
                // Closing the output stream completes the response for the client. It runs on
                // every path, including the early returns.
                SafeStreamClose(resp);
            }
        }

        /// <summary>
        /// Maps the server's access result to an HTTP status. A null user gets 401 without asking
        /// the server, and NotFound or any unlisted result gives 404.
        /// </summary>
        private static HttpStatusCode CheckRepositoryPermissions(
            string repName, ValidateUser.User user)
        {
            if (user == null)
            {
                mLog.InfoFormat("Request to repo '{0}' not authenticated", repName);
                return HttpStatusCode.Unauthorized;
            }

            switch (Server.CheckRepositoryPermissions(repName, user))
            {
                case RepositoryAccessResult.Ok:
                    return HttpStatusCode.OK;
                case RepositoryAccessResult.Unauthorized:
                    return HttpStatusCode.Unauthorized;
                case RepositoryAccessResult.NotFound:
                default:
                    return HttpStatusCode.NotFound;
            }
        }

        private static string GetRepositoryNameFromRequest(
            System.Net.HttpListenerRequest req)
        {
            GitRequest request = GitRequest.FromUrl(
                req.HttpMethod,
                req.RawUrl,
                req.Headers["Host"]);

            return Server.GetRepositoryNameFromRequest(request.Repo);
        }

        static void SetStatusCode(HttpListenerResponse resp, HttpStatusCode code)
        {
            try
            {
                resp.StatusCode = (int)code;
            }
            catch(Exception ex)
            {
                mLog.ErrorFormat("Error setting {0} http status code. Error: {1}", code, ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
            }
        }

        static void SafeStreamClose(HttpListenerResponse resp)
        {
            try
            {
                resp.OutputStream.Close();
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Error closing http stream. Error: {0}", ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
            }
        }

        private static bool mStop = false;
        /// <summary>
        /// Stays -1 until Start sets it, before the thread that reads it is launched.
        /// </summary>
        private static long mPort = -1;

        /// <summary>
        /// Created on the serving thread, so a Stop that runs before RunThread gets this far
        /// returns early without closing anything.
        /// </summary>
        static HttpListener mListener;
        static Thread mThread;

        private static ILog mLog = LogManager.GetLogger("Git");
    }
}
