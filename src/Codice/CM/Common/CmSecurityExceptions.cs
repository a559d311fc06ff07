/*
 * Concrete authentication failures, each binding a fixed message id and forwarding caller-supplied
 * arguments unchanged to CmAuthenticationException. Their serialization constructors only delegate
 * to the base.
 */
using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    [Serializable]
    public class CmUserUnknownException : CmAuthenticationException
    {
        /// <summary>
        /// Nothing checks the arguments here; a call with none passes an empty array to the base.
        /// </summary>
        public CmUserUnknownException(params object[] param)
            : base("SECURITY_USER_UNKNOWN", param)
        {
        }

        public CmUserUnknownException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class CmInvalidPasswordException : CmAuthenticationException
    {
        public CmInvalidPasswordException(params object[] param)
            : base("SECURITY_INVALID_PASSWORD", param)
        {
        }

        public CmInvalidPasswordException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class CmInvalidCredentialsException : CmAuthenticationException
    {
        /// <summary>
        /// Same pattern as the user and password cases, differing only in the message id.
        /// </summary>
        public CmInvalidCredentialsException(params object[] param)
            : base("INVALID_CREDENTIALS", param)
        {
        }

        public CmInvalidCredentialsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
