/*
 * Turns 'br:' text into either a GUID-based or a name-based branch spec; both share the repository
 * resolved from the part after the first '@'.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class BranchSpecGenerator
    {
        internal static BranchSpec Gen(
            bool bForcePreffix,
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            if (!SpecPreffixChecker.Check(bForcePreffix, "br:", ref spec))
                return null;

            RepositorySpec repSpec = ExtractRepSpecFromSpec.Extract(spec, defaultRepSpec, defaultServer, unityOrgResolver);

            // True only when the spec begins with 'br:brguid:', because the search starts right
            // after 'br:' and must hit that exact index.
            if (spec.IndexOf("brguid:", "br:".Length) == "br:".Length)
            {
                string brGuid = ExtractSpecString.Extract(spec, "brguid:");

                System.Guid guid;
                // The GUID text ends at the first '@'. A GUID that does not parse rejects the
                // whole spec instead of falling back to a name.
                if (!ChangesetSpecGenerator.TryParseGuid(brGuid, out guid))
                    return null;

                BranchGuidSpec branchSpec = new BranchGuidSpec();
                branchSpec.repSpec = repSpec;
                branchSpec.brGuid = guid;
                return branchSpec;
            }


            BranchNameSpec result = new BranchNameSpec();
            result.repSpec = repSpec;
            result.brName = ExtractSpecString.Extract(spec, "br:");

            if (result.brName == null)
                return null;

            // Names are stored rooted, so 'br:main' becomes '/main' while 'br:/main' is kept.
            if (!result.brName.StartsWith("/"))
                result.brName = "/" + result.brName;

            return result;
        }
    }
}
