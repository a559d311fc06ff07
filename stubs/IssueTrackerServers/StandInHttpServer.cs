// Stand-in for the issue trackers' web servers: a small HTTP server on 127.0.0.1 (a free
// port) that answers each request with the handler its tracker gives. Used by the
// issue-tracker host example (examples/IssueTrackerHost) and the tests.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace IssueTrackerServers
{
    public abstract class StandInHttpServer : IDisposable
    {
        public string BaseUrl { get; }

        protected StandInHttpServer()
        {
            int port = GetFreePort();
            BaseUrl = string.Format("http://127.0.0.1:{0}", port);

            mListener = new HttpListener();
            mListener.Prefixes.Add(BaseUrl + "/");
            mListener.Start();

            mThread = new Thread(Serve) { IsBackground = true };
            mThread.Start();
        }

        public void Dispose()
        {
            mListener.Close();
        }

        protected abstract void Handle(HttpListenerRequest request, HttpListenerResponse response);

        // A web socket request: a server that serves web sockets takes the connection over.
        protected virtual void AcceptWebSocket(HttpListenerContext context)
        {
            Reply(context.Response, 400, "text/plain", "No web sockets here");
            context.Response.Close();
        }

        protected static void Reply(
            HttpListenerResponse response, int status, string contentType, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }

        protected static string ReadBody(HttpListenerRequest request)
        {
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        void Serve()
        {
            // Requests are served one after another on this single background thread, so a handler
            // that blocks holds up every later request, whereas a real tracker's web server
            // answers requests concurrently.
            while (mListener.IsListening)
            {
                HttpListenerContext context;

                try
                {
                    context = mListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                if (context.Request.IsWebSocketRequest)
                {
                    AcceptWebSocket(context);
                    continue;
                }

                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Reply(context.Response, 500, "text/plain", e.Message);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        static int GetFreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        readonly HttpListener mListener;
        readonly Thread mThread;
    }
}
