/*
 * Writes a repository sync mapping as one text value of the form guid|repspec|url and rebuilds a
 * SyncRepositoryMapping from that text. Malformed input raises CmException.
 */
using System;

namespace Codice.CM.Common.Sync
{
    public static class SyncAttributeParser
    {
        public static string Serialize(SyncRepositoryMapping mapping)
        {
            return
                mapping.RepositoryGuid.ToString() + SEPARATOR +
                mapping.RepSpecForDisplay + SEPARATOR +
                mapping.Url;
        }

        public static SyncRepositoryMapping Parse(string data)
        {
            if (string.IsNullOrEmpty(data))
                throw new CmException("SYNC_ATTRIBUTE_UNPARSEABLE");

            SyncRepositoryMapping result = new SyncRepositoryMapping();

            int idSeparatorPos = data.IndexOf(SEPARATOR);

            if (idSeparatorPos == -1)
                throw new CmException("SYNC_ATTRIBUTE_UNPARSEABLE");

            result.RepositoryGuid = ParseGuid(
                data.Substring(0, idSeparatorPos));

            // The first '@' marks the end of the repository name, and the repspec ends at the
            // first separator after it, so a '|' before the '@' stays in the repspec. Example:
            // "G|a|b@srv|u" gives repspec "a|b@srv" and url "u".
            int endOfNamePos = data.IndexOf("@");

            if (endOfNamePos == -1)
                throw new CmException("SYNC_ATTRIBUTE_UNPARSEABLE");

            int endOfRepSpecPos = data.IndexOf(SEPARATOR, endOfNamePos+1);

            if (endOfRepSpecPos == -1)
                throw new CmException("SYNC_ATTRIBUTE_UNPARSEABLE");

            result.RepSpecForDisplay = data.Substring(
                idSeparatorPos + 1, endOfRepSpecPos - idSeparatorPos - 1);

            // Everything after that separator, including any further '|' characters, becomes the
            // Url.
            result.Url = data.Substring(endOfRepSpecPos + 1);

            return result;
        }
        static Guid ParseGuid(string guid)
        {
            // Any failure of the Guid constructor surfaces as the same parse error as other
            // malformed input.
            try
            {
                return new Guid(guid);
            }
            catch
            {
                throw new CmException("SYNC_ATTRIBUTE_UNPARSEABLE");
            }
        }
        const char SEPARATOR = '|';
    }

    public class SyncRepositoryMapping
    {
        public Guid RepositoryGuid;
        public string RepSpecForDisplay;
        public string Url;
    }
}
