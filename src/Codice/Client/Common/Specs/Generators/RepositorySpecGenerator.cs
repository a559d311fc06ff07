/*
 * Parses 'rep:name[@server]' text into a repository spec. TryParseSpec splits name from server
 * with ParseRepositoryName, then Parse resolves the server text and falls back to the default
 * server when none results.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    public static class RepositorySpecGenerator
    {
        public static RepositorySpec Parse(
            bool bForcePrefix, string spec,
            string defaultServer, IUnityOrgResolver unityOrgResolver)
        {
            string repositoryName;
            string repServer;

            // Malformed text gives null, not a default repository.
            if (!TryParseSpec(bForcePrefix, spec, out repositoryName, out repServer))
                return null;

            repServer = ResolveServer.FromUserInput(repServer, unityOrgResolver);

            if (repServer == null)
                repServer = defaultServer;

            return RepositorySpec.BuildFromNameAndResolvedServer(repositoryName, repServer);
        }
    
        static bool TryParseSpec(
            bool bForcePreffix, string spec,
            out string repositoryName, out string repServer)
        {
            repServer = null;

            if (!SpecPreffixChecker.Check(bForcePreffix, "rep:", ref spec)
                || spec.Length == "rep:".Length)
            {
                repositoryName = null;
                return false;
            }

            repositoryName = ParseRepositoryName(spec);

            if (string.IsNullOrEmpty(repositoryName))
                return false;

            // For 'rep:myrepo@myorg@cloud' this is 10, the first '@'. After the increment the
            // server becomes 'myorg@cloud'.
            int currentIndex = "rep:".Length + repositoryName.Length;

            if (currentIndex == spec.Length)
                return true;

            currentIndex++;

            // There is a '@' in double, thus there is no server specified
            // 'rep:default@@'
            if (currentIndex == spec.Length)
                return false;

            repServer = spec.Substring(currentIndex);

            // 'rep:default@repserver:myserver' gives name 'default' and server 'myserver'.
            if (repServer.StartsWith("repserver:"))
                repServer = repServer.Substring("repserver:".Length);

            // 'rep:default@@' leaves '@' here and fails.
            return !repServer.StartsWith("@");
        }
    
        static string ParseRepositoryName(string spec)
        {
            int repNamePrefIndex = spec.IndexOf("@repserver:");

            if (repNamePrefIndex >= 0)
            {
                return spec.Substring("rep:".Length,
                    repNamePrefIndex - "rep:".Length);
            }

            int index = spec.LastIndexOf('@');
           
            if (index < 0)
                return spec.Substring("rep:".Length);

            int serverSpecIndex = spec.LastIndexOf('@', index - 1);

            index = serverSpecIndex >= 0 ? serverSpecIndex : index;

            index -= "rep:".Length;

            return spec.Substring("rep:".Length, index);
        }
   }
}
