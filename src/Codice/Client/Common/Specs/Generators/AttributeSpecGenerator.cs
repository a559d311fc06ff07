/*
 * Builds an attribute spec from 'att:name[@repspec]' text, adding the 'att:' prefix when it may be
 * left out and taking the repository from after the first '@'.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class AttributeSpecGenerator
    {
        internal static AttributeSpec Gen(
            bool bForcePreffix,
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            if (!SpecPreffixChecker.Check(bForcePreffix, "att:", ref spec))
                return null;

            AttributeSpec result = new AttributeSpec();

            result.repSpec = ExtractRepSpecFromSpec.Extract(spec, defaultRepSpec, defaultServer, unityOrgResolver);
            // Name stays null when only '@...' follows the prefix.
            result.Name = ExtractSpecString.Extract(spec, "att:");
            return result;
        }
    }
}
