/*
 * Client exception whose message comes from the CANNOT_PERFORM_PARTIAL_UNDO key, with no
 * arguments.
 */
namespace Codice.Client.Common
{
    public class CannotPerformPartialUndoException : CmClientException
    {
        public CannotPerformPartialUndoException()
            : base("CANNOT_PERFORM_PARTIAL_UNDO")
        {
        }
    }
}
