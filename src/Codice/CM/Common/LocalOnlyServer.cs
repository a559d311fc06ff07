/*
 * Holds the alias string that names a local-only server.
 */
namespace Codice.CM.Common
{
    public static class LocalOnlyServer
    {
        public const string Alias = "local";
    }
}
