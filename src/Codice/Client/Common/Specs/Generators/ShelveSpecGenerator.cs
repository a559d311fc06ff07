/*
 * Parses a shelve spec into a ShelveSpec; empty input, a prefix SpecPreffixChecker rejects, or a
 * missing or non-numeric shelve number all give null.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class ShelveSpecGenerator
    {
        internal static ShelveSpec Gen(
            bool bForcePreffix,
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            if (spec == null
                || spec == "")
                return null;

            if (!SpecPreffixChecker.Check(bForcePreffix, "sh:", ref spec))
                return null;

            ShelveSpec shelveSpec = new ShelveSpec();

            // The repository is resolved before the number is validated, so the resolver runs even
            // for specs rejected afterwards.
            shelveSpec.repSpec = ExtractRepSpecFromSpec.Extract(
               spec, defaultRepSpec, defaultServer, unityOrgResolver);

            string shNumber = ExtractSpecString.Extract(spec, "sh:");

            if (shNumber == null)
                return null;

            if (!long.TryParse(shNumber, out shelveSpec.shNumber))
                return null;

            return shelveSpec;
        }
    }
}
