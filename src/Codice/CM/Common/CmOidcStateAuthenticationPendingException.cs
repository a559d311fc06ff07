using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// Raised while a sign-in through the identity provider has not finished yet.
    /// </summary>
    [Serializable]
    public class CmOidcStateAuthenticationPendingException : CmAuthenticationException
    {
        public CmOidcStateAuthenticationPendingException(params object[] param)
            : base("OIDC_AUTHENTICATION_PENDING", param)
        {
        }

        public CmOidcStateAuthenticationPendingException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
