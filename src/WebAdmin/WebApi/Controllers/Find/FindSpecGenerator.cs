/*
 * Parses the spec strings used in a find query and confines them to one repository. Each interface
 * method builds a spec with the client library generators. It then throws CmException
 * "INCORRECTSPEC" when parsing yields null or when the spec names a different repository or
 * server. Object specs are routed by their type prefix. Revision specs are split into parts and
 * routed by the kind of revision info. Item specs are never accepted.
 */
using Codice.Client.Common;
using Codice.Client.Common.Specs.Generators;
using Codice.CM.Common;
using static Codice.CM.Common.AttributeChecker;

namespace WebAdmin.WebApi.Controllers.Find
{
    internal class FindSpecGenerator : ISpecGenerator
    {
        internal FindSpecGenerator(string repName, string repServer)
        {
            mRepName = repName;
            mRepServer = repServer;
        }

        AttributeSpec ISpecGenerator.GenAttributeSpec(string spec, IUnityOrgResolver unityOrgResolver)
        {
            // Passes false for the flag that GenObjectSpec sets to true once it has matched the
            // prefix.
            AttributeSpec result = AttributeSpecGenerator.Gen(false, spec, null, null, unityOrgResolver);

            if (result == null || !IsValidRepSpec(result.repSpec,
                                                  mRepName, mRepServer))
                throw new CmException("INCORRECTSPEC", spec);

            return result;
        }

        BranchSpec ISpecGenerator.GenBranchSpec(
            string spec,
            IUnityOrgResolver unityOrgResolver)
        {
            BranchSpec result = BranchSpecGenerator.Gen(false, spec, null, null, unityOrgResolver);

            if (result == null || !IsValidRepSpec(result.repSpec,
                                                  mRepName, mRepServer))
                throw new CmException("INCORRECTSPEC", spec);

            return result;
        }

        /// <summary>
        /// Every call throws INCORRECTSPEC, whatever the input, so item specs cannot be used in
        /// this context.
        /// </summary>
        ItemSpec ISpecGenerator.GenItemSpec(string spec, IUnityOrgResolver unityOrgResolver)
        {
            throw new CmException("INCORRECTSPEC", spec);
        }

        LinkEntitySpec ISpecGenerator.GenLinkEntitySpec(string spec, IUnityOrgResolver unityOrgResolver)
        {
            LinkEntitySpec result = LinkEntitySpecGenerator.Gen(false, spec, null, null, unityOrgResolver);

            if (result == null || !IsValidRepSpec(result.repSpec,
                                                  mRepName, mRepServer))
                throw new CmException("INCORRECTSPEC", spec);

            return result;
        }

        BaseRevSpec ISpecGenerator.GenRevSpec(string spec, IUnityOrgResolver unityOrgResolver)
        {
            BaseRevSpec result = GenRevSpec(false, spec, unityOrgResolver);

            if (result == null || !IsValidRepSpec(result.repSpec,
                                                  mRepName, mRepServer))
                throw new CmException("INCORRECTSPEC", spec);

            return result;
        }

        ObjectSpec ISpecGenerator.GetObjectSpec(string spec, IUnityOrgResolver unityOrgResolver)
        {
            // Null from GenObjectSpec (unknown prefix, empty input or failed parse) ends in the
            // same INCORRECTSPEC exception as a spec for another repository.
            RepObjectSpec result = GenObjectSpec(spec, unityOrgResolver);

            if (result == null || !IsValidRepSpec(result.repSpec,
                                                  mRepName, mRepServer))
                throw new CmException("INCORRECTSPEC", spec);

            return result;
        }

        /// <summary>
        /// The prefix match is case-sensitive and must come first. For example, "cs:12" goes to
        /// ChangesetSpecGenerator, while "12" or "CS:12" returns null. Each generator gets true as
        /// its first argument because the prefix has already been seen here.
        /// </summary>
        static RepObjectSpec GenObjectSpec(string spec, IUnityOrgResolver unityOrgResolver)
        {
            if (string.IsNullOrEmpty(spec))
                return null;

            if (spec.StartsWith("br:"))
                return BranchSpecGenerator.Gen(true, spec, null, null, unityOrgResolver);

            if (spec.StartsWith("cs:"))
                return ChangesetSpecGenerator.Gen(true, spec, null, null, unityOrgResolver);

            if (spec.StartsWith("sh:"))
                return ShelveSpecGenerator.Gen(true, spec, null, null, unityOrgResolver);

            if (spec.StartsWith("lb:"))
                return MarkerSpecGenerator.Gen(true, spec, null, null, unityOrgResolver);

            if (spec.StartsWith("att:"))
                return AttributeSpecGenerator.Gen(true, spec, null, null, unityOrgResolver);

            if (spec.StartsWith("rev:"))
                return GenRevSpec(true, spec, unityOrgResolver);

            if (spec.StartsWith("lnk:"))
                return LinkEntitySpecGenerator.Gen(true, spec, null, null, unityOrgResolver);

            return null;
        }

        /// <summary>
        /// The prefix check works on a copy passed by ref, and a failed check returns null.
        /// RevSpecParser then fills in revision info, item, date, owner and changeset. The start of
        /// the revision info chooses the generator, and any other start returns null. The "revid:"
        /// branch uses only the revision info and changeset. The other two branches also pass item,
        /// date and owner.
        /// </summary>
        static BaseRevSpec GenRevSpec(bool bForcePreffix, string spec, IUnityOrgResolver unityOrgResolver)
        {
            if (spec == null)
                return null;

            var workingSpec = spec;

            if (!Codice.Client.Common.Specs.SpecPreffixChecker.Check(bForcePreffix, "rev:", ref workingSpec))
                return null;

            string revInfo = string.Empty;
            string item = string.Empty;
            string date = string.Empty;
            string owner = string.Empty;
            string changeset = string.Empty;

            if (!Codice.Client.Common.Specs.RevSpecParser.TryParse(workingSpec, ref revInfo, ref item, ref date, ref owner, ref changeset))
                return null;

            if (revInfo.StartsWith("revid:"))
                return Codice.Client.Common.Specs.Generators.RevIdUserRevSpecGenerator.Gen(revInfo, changeset, null, null, unityOrgResolver);

            if (revInfo.StartsWith("itemid:"))
                return Codice.Client.Common.Specs.Generators.RevItemIdSpecGenerator.Gen(revInfo, item, date, owner, changeset, null, null, unityOrgResolver);

            if (revInfo.StartsWith("serverpath:"))
                return Codice.Client.Common.Specs.Generators.RevServerPathSpecGenerator.Gen(revInfo, item, date, owner, changeset, null, null, unityOrgResolver);

            return null;
        }

        /// <summary>
        /// A spec that names no repository is accepted and so applies to this generator's
        /// repository. The repository name must match exactly, with case. The server is checked
        /// only when the spec gives one, and then without regard to case. For example, "Code"
        /// against "code" is rejected, but server "SRV" against "srv" is accepted.
        /// </summary>
        static bool IsValidRepSpec(
            RepositorySpec repSpec,
            string currentRepName,
            string currentServer)
        {
            if (repSpec == null)
                return true;

            if (repSpec.Name != currentRepName)
                return false;

            if (string.IsNullOrEmpty(repSpec.Server))
                return true;

            return currentServer.Equals(repSpec.Server, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The repository name and server that every parsed spec must match, or leave unstated.
        /// </summary>
        readonly string mRepName;
        readonly string mRepServer;
    }

}
