/*
 * Builds a new Saml2Configuration on every Build call. It reads this service's issuer and the IdP
 * metadata URL from server configuration, then downloads and parses that metadata through the
 * injected HTTP client factory. Only IdP signing certificates that are valid at the current local
 * time are kept for signature validation. Build throws if the metadata has no IdP descriptor or if
 * no certificate is currently valid.
 */
using System.Net.Http;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using ITfoxtec.Identity.Saml2;
using ITfoxtec.Identity.Saml2.Schemas.Metadata;

using Codice.CM.Server;
using System;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Builds SAML configuration details.
    /// </summary>
    public class SamlConfigurationBuilder
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="httpClientFactory">http client factory to use</param>
        public SamlConfigurationBuilder(IHttpClientFactory httpClientFactory)
        {
            mHttpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Returns the SAML configuration to use when consuming a SAML response,
        /// as we are the SP.
        /// </summary>
        /// <returns>The built SAML configuration</returns>
        public Saml2Configuration Build()
        {
            Saml2Configuration result = new Saml2Configuration();
            // The SP's own issuer is the only accepted audience of incoming assertions.
            result.AllowedAudienceUris.Add(ServerConf.Get().GetSamlSettings().Issuer);

            var idp_entityDescriptor = new EntityDescriptor();
            // GetAwaiter().GetResult() blocks the caller until the metadata arrives, so network or
            // parse failures surface as exceptions here.
            idp_entityDescriptor.ReadIdPSsoDescriptorFromUrlAsync(mHttpClientFactory, 
                new Uri(ServerConf.Get().GetSamlSettings().IdPMetadata)).GetAwaiter().GetResult();

            if (idp_entityDescriptor.IdPSsoDescriptor == null)
                throw new Exception("IdPSsoDescriptor not loaded from metadata.");

            // Responses are accepted only from the IdP entity named in the metadata.
            result.AllowedIssuer = idp_entityDescriptor.EntityId;
            // Only the first listed SSO and logout service is used, and First throws if a list is
            // empty.
            result.SingleSignOnDestination = idp_entityDescriptor.IdPSsoDescriptor.SingleSignOnServices.First().Location;
            result.SingleLogoutDestination = idp_entityDescriptor.IdPSsoDescriptor.SingleLogoutServices.First().Location;

            result.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.None;
            result.RevocationMode = X509RevocationMode.NoCheck;

            foreach (var certificate in idp_entityDescriptor.IdPSsoDescriptor.SigningCertificates)
            {
                // Expired or not-yet-valid certificates are skipped rather than failing at once.
                if (certificate.IsValidLocalTime())
                    result.SignatureValidationCertificates.Add(certificate);
            }

            if (result.SignatureValidationCertificates.Count <= 0)
                throw new Exception("The IdP signing certificates has expired.");

            // SignAuthnRequest keeps its default unless the metadata states a preference.
            if (idp_entityDescriptor.IdPSsoDescriptor.WantAuthnRequestsSigned.HasValue)
                result.SignAuthnRequest = idp_entityDescriptor.IdPSsoDescriptor.WantAuthnRequestsSigned.Value;

            return result;
        }

        readonly IHttpClientFactory mHttpClientFactory;
    }
}
