/*
 * Builds a label spec from 'lb:name[@repspec]' text. The prefix is added when it is optional, the
 * name runs up to the first '@', and the repository comes from the rest.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class MarkerSpecGenerator
    {
        internal static MarkerSpec Gen(
            bool bForcePreffix,
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            // With bForcePreffix true, 'BL01' is rejected; with false it becomes 'lb:BL01'.
            if (!SpecPreffixChecker.Check(bForcePreffix, "lb:", ref spec))
                return null;

            if (!spec.StartsWith("lb:"))
                return null;

            MarkerSpec result = new MarkerSpec();

            result.repSpec = ExtractRepSpecFromSpec.Extract(
                spec, defaultRepSpec, defaultServer, unityOrgResolver);
            result.markerName = ExtractSpecString.Extract(spec, "lb:");
            return result;
        }
    }
}
