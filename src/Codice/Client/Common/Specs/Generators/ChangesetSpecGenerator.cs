/*
 * Parses 'cs:' text into a changeset spec holding either a numeric changeset or a GUID, plus the
 * repository after the '@'. An embedded '@br:' qualifier is dropped first so it is not taken for
 * the repository part. TryParseGuid is also used by the branch generator.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class ChangesetSpecGenerator
    {
        internal static ChangesetSpec Gen(
            bool bForcePreffix,
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            // Checked before prefixing, since an empty spec would otherwise become just 'cs:'.
            if (spec == null || spec == string.Empty)
                return null;

            if (!SpecPreffixChecker.Check(bForcePreffix, "cs:", ref spec))
                return null;

            // For 'cs:12@br:/main@rep:default' this yields 'cs:12@rep:default', and for
            // 'cs:12@br:/main' it yields 'cs:12'. Without this step ExtractRepSpecFromSpec would
            // parse 'br:/main...' as a repository.
            int branchSpecIndex = spec.IndexOf("@br:");

            if (branchSpecIndex != -1)
            {
                int repSpecIndex = spec.IndexOf("@", branchSpecIndex + 1);

                if (repSpecIndex == -1)
                    spec = spec.Substring(0, branchSpecIndex);
                else
                    spec = spec.Substring(0, branchSpecIndex) + spec.Substring(repSpecIndex);
            }

            RepositorySpec repSpec = ExtractRepSpecFromSpec.Extract(spec,
                defaultRepSpec, defaultServer, unityOrgResolver);

            string csNumberOrGuid = ExtractSpecString.Extract(spec, "cs:");

            if (csNumberOrGuid == null)
                return null;

            ChangesetSpec result = new ChangesetSpec();
            result.repSpec = repSpec;

            System.Int64 csNumber;
            // Numbers win: any text long.TryParse accepts, including a leading sign, becomes
            // csNumber, and only the rest is tried as a GUID.
            if (System.Int64.TryParse(csNumberOrGuid, out csNumber))
            {
                result.csNumber = csNumber;
                return result;
            }

            GuidChangesetSpec guidCsSpec = new GuidChangesetSpec();
            System.Guid csGuid;

            if (!TryParseGuid(csNumberOrGuid, out csGuid))
                return null;

            guidCsSpec.repSpec = repSpec;
            guidCsSpec.csGuid = csGuid;
            return guidCsSpec;
        }

        /// <summary>
        /// Wraps the Guid constructor: a null or badly formatted identifier is caught and reported
        /// as false with Guid.Empty.
        /// </summary>
        internal static bool TryParseGuid(string identifier, out System.Guid result)
        {
            try
            {
                result = new System.Guid(identifier);
                return true;
            }
            catch
            {
                result = System.Guid.Empty;
                return false;
            }
        }
    }
}
