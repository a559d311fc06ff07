/*
 * Defines security-related exceptions on top of CmException: a general security failure keyed by a
 * message id, path and repository permission denials built on CmSecurityAclException, and a base
 * for authentication failures. Each type has a serialization constructor that only forwards to its
 * base, so instances can be rebuilt from SerializationInfo.
 */
using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    [Serializable]
    public class CmSecurityException : CmException
    {
        public CmSecurityException(string messageId) : base(messageId)
        {
        }

        public CmSecurityException(string messageId, params object[] param)
            : base(messageId, param)
        {
        }

        public CmSecurityException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class CmPathSecurityException : CmSecurityAclException
    {
        /// <summary>
        /// Passes the missing permissions, the path and the repository id to the base under a fixed
        /// message id, in that order.
        /// </summary>
        public CmPathSecurityException(string perms, string path, RepId repId)
            : base("SECURITY_NO_PERM_FOR_PATH_OPERATION", perms, path, repId)
        {
        }

        public CmPathSecurityException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class CmRepoSecurityException : CmSecurityAclException
    {
        /// <summary>
        /// Uses the same argument order as the path variant, but the second argument is the
        /// repository name.
        /// </summary>
        public CmRepoSecurityException(string perms, string repName, RepId repId)
            : base("SECURITY_NO_PERM_FOR_REPO_OPERATION", perms, repName, repId)
        {
        }

        public CmRepoSecurityException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class CmAuthenticationException : CmException
    {
        /// <summary>
        /// Takes a message id plus format arguments, the same shape as CmSecurityException, so
        /// subclasses can fix the id and forward the rest.
        /// </summary>
        public CmAuthenticationException(string message, params object[] param)
            : base(message, param)
        {
        }

        public CmAuthenticationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
