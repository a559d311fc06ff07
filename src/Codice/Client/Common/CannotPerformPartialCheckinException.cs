/*
 * Client exception whose message comes from the CANNOT_PERFORM_PARTIAL_CHECKIN key, with no
 * arguments.
 */
namespace Codice.Client.Common
{
    public class CannotPerformPartialCheckinException : CmClientException
    {
        public CannotPerformPartialCheckinException()
            : base("CANNOT_PERFORM_PARTIAL_CHECKIN")
        {
        }
    }
}
