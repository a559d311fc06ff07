/*
 * Exception for an incorrect selector that passes a message id and format arguments to its base.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class IncorrectSelectorException : CmClientException
    {
        public IncorrectSelectorException(string messageId, params object[] args)
            : base(messageId, args)
        {
        }
    }
}
