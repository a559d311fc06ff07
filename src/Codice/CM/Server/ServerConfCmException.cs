/*
 * Signals server configuration errors by passing a message id and its arguments straight to
 * CmException.
 */
using Codice.CM.Common;

namespace Codice.CM.Server
{
    class ServerConfCmException : CmException
    {
        public ServerConfCmException(string messageId, params object[] param) : base(messageId, param) { }
    }
}
