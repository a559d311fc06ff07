/*
 * Client exception whose message key is chosen by the caller, with no arguments.
 */
namespace Codice.Client.Common
{
    public class PendingChangesException : CmClientException
    {
        public PendingChangesException (string messageId)
                            :base(messageId)
        {
        }
    }
}
