/*
 * Returns the repository named after the first '@' of an object spec, parsing that tail as a
 * repository spec, or the given default when the spec has no '@'.
 */
using Codice.CM.Common;

using Codice.Client.Common.Specs.Generators;

namespace Codice.Client.Common.Specs
{
    internal static class ExtractRepSpecFromSpec
    {
        internal static RepositorySpec Extract(
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            int pos = spec.IndexOf("@");
            if (pos < 0)
                return defaultRepSpec;

            // For 'br:/main@rep:default@myserver' the tail is 'rep:default@myserver'; any later
            // '@' stays in it for the server part.
            string repSpec = spec.Substring(pos + 1);

            // The prefix is not forced, so a bare 'default@myserver' tail is read as
            // 'rep:default@myserver'; a tail that fails to parse gives null rather than the
            // default.
            return RepositorySpecGenerator.Parse(false, repSpec, defaultServer, unityOrgResolver);
        }
    }
}
