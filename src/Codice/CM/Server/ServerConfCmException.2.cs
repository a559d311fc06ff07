/*
 * CmException subtype that passes its message id and format arguments unchanged to the base
 * constructor.
 */
using Codice.CM.Common;

namespace Codice.CM.Server
{
    internal class ServerConfCmException : CmException
    {
        public ServerConfCmException(
            string messageId,
            params object[] param) : base(messageId, param)
        {
        }
    }
}
