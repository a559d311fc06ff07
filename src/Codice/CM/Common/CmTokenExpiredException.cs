using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// Raised when the token a user signs in with has expired.
    /// </summary>
    [Serializable]
    public class CmTokenExpiredException : CmAuthenticationException
    {
        public CmTokenExpiredException(params object[] param)
            : base("SECURITY_TOKEN_EXPIRED", param)
        {
        }

        public CmTokenExpiredException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
