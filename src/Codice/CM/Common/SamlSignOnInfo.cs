using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Where a client goes to sign on through the SAML identity provider.
    /// </summary>
    [Serializable]
    public class SamlSignOnInfo
    {
        public string SignOnUrl;
    }
}
