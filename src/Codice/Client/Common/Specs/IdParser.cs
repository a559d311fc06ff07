/*
 * Parses an optional id, treating null or empty as success with -1 so callers can tell a missing
 * id from a bad one.
 */
namespace Codice.Client.Common.Specs
{
    internal static class IdParser
    {
        internal static bool TryParse(string id, out long result)
        {
            if (string.IsNullOrEmpty(id))
            {
                result = -1L;
                return true;
            }

            return long.TryParse(id, out result);
        }
    }
}
