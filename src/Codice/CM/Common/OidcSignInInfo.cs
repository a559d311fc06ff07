using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// The OpenID Connect provider a client signs in with, and where it goes to.
    /// </summary>
    [Serializable]
    public class OidcSignInInfo
    {
        public string ProviderName;
        public string SignInUrl;
    }
}
