/*
 * Handles server strings with an optional "organization@" part placed after an optional scheme: it
 * can strip, extract or insert that part. The organization starts right after "://", or at index 0
 * when there is no scheme, and ends at the first '@'.
 */
namespace Codice.CM.Common
{
    public static class ServerOrganizationParser
    {
        public static string GetServerWithoutOrganization(string server)
        {
            if (string.IsNullOrEmpty(server))
            {
                return server;
            }
            int indexOfAt = server.IndexOf('@');
            if (indexOfAt == -1)
            {
                return server;
            }
            int indexOfInitial = GetOrganizationInitialIndex(server);
            // An '@' that comes before where the organization would start, such as one inside the
            // scheme, throws INVALID_SERVER_FORMAT.
            if(indexOfInitial >= indexOfAt)
            {
                throw new CmException("INVALID_SERVER_FORMAT", new object[] { server });
            }
            string serverSinOrg = server.Remove(indexOfInitial, 1 + indexOfAt - indexOfInitial);
            return serverSinOrg;
        }

        public static string GetOrganizationFromServer(string server)
        {
            if (string.IsNullOrEmpty(server))
            {
                return string.Empty;
            }
            int indexOfAt = server.IndexOf('@');
            if (indexOfAt == -1)
            {
                return string.Empty;
            }
            int indexOfInitial = GetOrganizationInitialIndex(server);
            if (indexOfInitial >= indexOfAt)
            {
                throw new CmException("INVALID_SERVER_FORMAT", new object[] { server });
            }
            // With the same example this returns "org"; servers without '@' yield an empty string
            // rather than null.
            string organization = server.Substring(indexOfInitial, indexOfAt - indexOfInitial);
            return organization;
        }

        public static string AddOrganizationToServer(string server, string organization)
        {
            int indexOfInitial = GetOrganizationInitialIndex(server);
            // Inserted at the organization start index, e.g. "host:1" with "org" gives
            // "org@host:1".
            return server.Insert(indexOfInitial, organization + "@");
        }

        private static int GetOrganizationInitialIndex(string server)
        {
            int indexOfScheme = server.IndexOf("://");

            return (indexOfScheme != -1)?
                indexOfScheme + 3: 
                0;
        }
    }
}
