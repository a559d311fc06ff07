/*
 * Builds a SAML sign-on URL string from the settings, a Guid id and a DateTime.
 */
using System;

namespace Codice.CM.Server.Saml
{
    public interface ISamlSignOnUrlBuilder
    {
        string Build(SamlSettings samlSettings, Guid id, DateTime date);
    }
}
