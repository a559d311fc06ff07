using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace PolarionPlug.Api
{
    /// <summary>
    /// Keeps the Polarion session: the log-in reply carries the session id in a SOAP header, and
    /// every request after it carries that header back.
    /// </summary>
    class SessionInspector : IClientMessageInspector
    {
        object IClientMessageInspector.BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            string sessionId = mSessionId;

            if (sessionId != null &&
                request.Headers.FindHeader(SESSION_HEADER, SESSION_NAMESPACE) < 0)
            {
                request.Headers.Add(MessageHeader.CreateHeader(
                    SESSION_HEADER, SESSION_NAMESPACE, sessionId));
            }

            return null;
        }

        void IClientMessageInspector.AfterReceiveReply(ref Message reply, object correlationState)
        {
            int index = reply.Headers.FindHeader(SESSION_HEADER, SESSION_NAMESPACE);

            if (index < 0)
                return;

            mSessionId = reply.Headers.GetHeader<string>(index);
        }

        volatile string mSessionId;

        const string SESSION_HEADER = "sessionID";
        const string SESSION_NAMESPACE = "http://ws.polarion.com/session";
    }
}
