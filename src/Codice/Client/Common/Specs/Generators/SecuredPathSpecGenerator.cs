/*
 * Parses 'path:' text, which must already carry the prefix, into a secured path spec with an
 * optional tag after '#' and the repository after '@'.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class SecuredPathSpecGenerator
    {
        internal static SecuredPathSpec Gen(
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            if (!spec.StartsWith("path:"))
                return null;

            SecuredPathSpec result = new SecuredPathSpec();

            result.tag = string.Empty;
            result.repSpec = ExtractRepSpecFromSpec.Extract(spec, defaultRepSpec, defaultServer, unityOrgResolver);
            result.path = ExtractSpecString.Extract(spec, "path:");

            // Splits at the first '#': 'path:/src#mytag@rep:x' gives path '/src' and tag 'mytag'.
            // Without a '#' the tag stays empty.
            int index = result.path.IndexOf("#");
            if (index == -1)
                return result;

            if (!IsValidPositionSeparator(result.path, index))
                return null;

            result.tag = result.path.Substring(index + 1);
            result.path = result.path.Substring(0, index);

            return result;
        }

        static bool IsValidPositionSeparator(string path, int positionSeparatorIndex)
        {
            // A '#' at the start or end, as in '/src#', leaves one side empty and rejects the
            // spec.
            if (positionSeparatorIndex == 0 || positionSeparatorIndex == path.Length - 1)
                return false;

            return true;
        }
    }
}
