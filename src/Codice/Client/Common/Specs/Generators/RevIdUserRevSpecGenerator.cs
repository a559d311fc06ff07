/*
 * Builds a revision-id spec from a body that is exactly 'revid:' plus digits and from optional
 * repository text.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class RevIdUserRevSpecGenerator
    {
        internal static RevIdUserRevSpec Gen(
            string bodySpec,
            string repSpec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            string idString = ExtractSpecString.ExtractExactId(bodySpec, "revid:");

            if (idString == null || idString == string.Empty)
                return null;

            RevIdUserRevSpec result = new RevIdUserRevSpec();

            // Digits that overflow a long fail the parse, and the -1 that IdParser uses for empty
            // input is also rejected.
            if (!IdParser.TryParse(idString, out result.RevisionId) ||
                result.RevisionId == -1L)
                return null;

            if (string.IsNullOrEmpty(repSpec))
            {
                result.repSpec = defaultRepSpec;
                return result;
            }

            // Repository text without 'rep:' is accepted; a failed parse leaves repSpec null.
            result.repSpec = RepositorySpecGenerator.Parse(
                false, repSpec, defaultServer, unityOrgResolver);
            return result;
        }
    }
}
