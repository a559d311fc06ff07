/*
 * Builds a revision spec addressed by server path from a 'serverpath:' body plus branch, label and
 * changeset strings and optional repository text.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class RevServerPathSpecGenerator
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
            // The path runs up to the first '@', so 'serverpath:/src/a.cs' gives '/src/a.cs'. An
            // empty or missing path yields null, which also guarantees that path[0] exists below.
            string cmPath = ExtractSpecString.Extract(body, "serverpath:");

            if (string.IsNullOrEmpty(cmPath))
                return null;

            if (!HasEspecificRevisionInfo.Check(brName, lbName, csNumber))
                return null;

            // This runs after the revision info check, so a relative path without revision info
            // returns null instead of throwing. A path that does not start with '/' throws
            // NOT_VALID_CM_PATH.
            if (IsValidServerPath(cmPath))
                throw new CmException("NOT_VALID_CM_PATH", cmPath);

            RevSpec result = new RevSpec();

            result.cmPath = cmPath;
            result.brName = brName;
            result.lbName = lbName;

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

        static bool IsValidServerPath(string path)
        {
            return path[0] != '/';
        }
    }
}
