/*
 * Exception that pairs a semantic-merge Conflict with the exception that stopped it from being
 * resolved. The cause is kept in Error; InnerException is left unset because base() receives
 * nothing.
 */
using System;

namespace Codice.CM.SemanticMerge
{
    [Serializable]
    public class SmConflictCannotBeResolvedException : Exception
    {
        public SmConflictCannotBeResolvedException(Exception innerException, Conflict conflict) :
            base()
        {
            Conflict = conflict;
            Error = innerException;
        }

        public Conflict Conflict { get; private set; }
        public Exception Error { get; private set; }
    }
}
