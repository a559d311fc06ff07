/*
 * Pairs outgoing requests with their replies. RegisterNewRequest hands out a fresh GUID id with a
 * TaskCompletionSource whose task the caller can await. FinalizeRequest completes that task with
 * the reply message. All dictionary access happens under mLock.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Codice.CM.Server.WebSockets
{
    internal class RequestResponse
    {
        internal class Request
        {
            internal readonly string Id = System.Guid.NewGuid().ToString();
            internal readonly TaskCompletionSource<string> TaskSource =
                new TaskCompletionSource<string>();
        }

        internal Request RegisterNewRequest()
        {
            var request = new Request();
            lock (mLock)
            {
                mRequests.Add(request.Id, request.TaskSource);
            }

            return request;
        }

        internal void FinalizeRequest(string requestId, string message)
        {
            TaskCompletionSource<string> requestSource;
            lock (mLock)
            {
                // Unknown ids and ids already finalized are ignored, so a duplicate reply does
                // nothing.
                if (!mRequests.TryGetValue(requestId, out requestSource))
                    return;

                mRequests.Remove(requestId);
            }

            // SetResult runs outside the lock, so continuations that run synchronously here do not
            // hold mLock.
            requestSource.SetResult(message);
        }

        private object mLock = new object();
        private Dictionary<string, TaskCompletionSource<string>> mRequests =
            new Dictionary<string, TaskCompletionSource<string>>();
    }
}
