/*
 * Client exception raised with the NO_CONTENT_TO_COMPARE key and no arguments.
 */
namespace Codice.Client.Common
{
    public class CmNoContentToCompareException : CmClientException
    {
        public CmNoContentToCompareException() :
            base("NO_CONTENT_TO_COMPARE")
        {
        }
    }
}
