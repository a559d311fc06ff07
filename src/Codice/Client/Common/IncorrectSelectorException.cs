/*
 * Client exception for selector errors; the caller supplies both the key and its format arguments,
 * which go straight to the base.
 */
namespace Codice.Client.Common
{
    public class IncorrectSelectorException : CmClientException
    {
        public IncorrectSelectorException (string messageId, params object[] args)
                            :base(messageId, args)
        {
        }
    }
}
