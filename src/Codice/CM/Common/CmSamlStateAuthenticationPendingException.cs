using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// Raised while a sign-in through the identity provider has not finished yet.
    /// </summary>
    [Serializable]
    public class CmSamlStateAuthenticationPendingException : CmAuthenticationException
    {
        public CmSamlStateAuthenticationPendingException(params object[] param)
            : base("SAML_AUTHENTICATION_PENDING", param)
        {
        }

        public CmSamlStateAuthenticationPendingException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
