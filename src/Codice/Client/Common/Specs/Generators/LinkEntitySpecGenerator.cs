/*
 * Builds a link entity spec from 'lnk:name[@repspec]' text, prefixing 'lnk:' unless the prefix is
 * forced and reading the repository from after the first '@'.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class LinkEntitySpecGenerator
    {
        internal static LinkEntitySpec Gen(
            bool bForcePreffix,
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            if (!SpecPreffixChecker.Check(bForcePreffix, "lnk:", ref spec))
                return null;

            LinkEntitySpec result = new LinkEntitySpec();

            result.repSpec = ExtractRepSpecFromSpec.Extract(spec, defaultRepSpec, defaultServer, unityOrgResolver);
            // lnkName is the text up to the first '@', or null when there is none.
            result.lnkName = ExtractSpecString.Extract(spec, "lnk:");
            return result;
        }
    }
}
