// Stand-in for the HTTP endpoint a web trigger posts to: it listens on 127.0.0.1, keeps the body
// of each request it receives and answers with the status it is given.
using System.Collections.Concurrent;
using System.IO;
using System.Net;

namespace Stubs.WebTriggerReceiver
{
    public sealed class WebTriggerReceiver : System.IDisposable
    {
        public WebTriggerReceiver(int port, HttpStatusCode status)
        {
            Url = "http://127.0.0.1:" + port + "/hook/";
            mStatus = status;
            mListener.Prefixes.Add(Url);
            mListener.Start();
            mListener.BeginGetContext(OnRequest, null);
        }

        public string Url { get; }

        public BlockingCollection<string> Bodies { get; } = new BlockingCollection<string>();

        public void Dispose()
        {
            mListener.Close();
        }

        void OnRequest(System.IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = mListener.EndGetContext(result);
                mListener.BeginGetContext(OnRequest, null);
            }
            catch (System.Exception)
            {
                return;
            }

            using (StreamReader reader = new StreamReader(context.Request.InputStream))
                Bodies.Add(reader.ReadToEnd());

            context.Response.StatusCode = (int)mStatus;
            context.Response.Close();
        }

        readonly HttpListener mListener = new HttpListener();
        readonly HttpStatusCode mStatus;
    }
}
