/*
 * Formats a RepositorySpec for display as "name@server", with the server shown through
 * ResolveServer.ToDisplayString.
 */
using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.Common
{
    public static class RepositorySpecExtensions
    {
        public static string ToDisplayString(this RepositorySpec repSpec)
        {
            // A spec without a name has no display form and gives null, and a spec without a
            // server shows only the name.
            if (string.IsNullOrEmpty(repSpec.Name))
                return null;

            if (string.IsNullOrEmpty(repSpec.Server))
                return repSpec.Name;

            return repSpec.Name + '@' + ResolveServer.ToDisplayString(repSpec.Server);
        }
    }
}
