/*
 * Builds an item-id revision spec from an 'itemid:N' body plus branch, label and changeset
 * strings, and requires at least one of them to identify the revision.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class RevItemIdSpecGenerator
    {
        internal static RevSpec Gen(
            string body,
            string brName,
            string lbName,
            string csNumber,
            string repSpec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            string idString = ExtractSpecString.ExtractExactId(body, "itemid:");

            if (idString == null || idString == string.Empty)
                return null;

            // An item id alone is not enough: with all three empty, or with only a changeset that
            // does not parse, the spec is rejected.
            if (!HasEspecificRevisionInfo.Check(brName, lbName, csNumber))
                return null;

            RevSpec result = new RevSpec();

            if (!IdParser.TryParse(idString, out result.itemId) ||
                result.itemId == -1L)
                return null;

            result.brName = brName;
            result.lbName = lbName;

            // An empty csNumber becomes -1, and a shelve given as '-5' becomes -5.
            if (!IdParser.TryParse(csNumber, out result.changesetNumber))
                return null;

            if (string.IsNullOrEmpty(repSpec))
            {
                result.repSpec = defaultRepSpec;
                return result;
            }

            result.repSpec = RepositorySpecGenerator.Parse(
                false, repSpec, defaultServer, unityOrgResolver);
            return result;
        }
    }
}
