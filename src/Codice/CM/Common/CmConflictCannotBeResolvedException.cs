/*
 * Signals that a directory conflict could not be applied, carrying both the failure that stopped
 * it and the conflict itself. The conflict travels in the base exception's argument array, while
 * the formatting arguments are overridden to expose only the inner error's message.
 */
using System;
using System.Runtime.Serialization;

using Codice.CM.Common.Merge;

namespace Codice.CM.Common
{
    [Serializable]
    public class CmConflictCannotBeResolvedException : CmException
    {
        public CmConflictCannotBeResolvedException(
            Exception innerException, DirectoryConflict conflict)
            : base(innerException, "CONFLICT_CANNOT_BE_APPLIED", new object[] { conflict })
        {
        }

        public CmConflictCannotBeResolvedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public Exception Error { get { return InnerException; } }
        public DirectoryConflict Conflict
        {
            // The cast relies on slot 0 holding a DirectoryConflict, which the first constructor
            // places there.
            get { return (DirectoryConflict)mExceptionArgs[0]; }
        }

        public override object[] GetExceptionArguments()
        {
            // Falls back to an empty string when there is no inner exception, so the message
            // always receives exactly one argument.
            return new object[] { InnerException == null ? string.Empty : InnerException.Message };
        }
    }
}
