/*
 * Fixed lowercase names for foreign sources; being const strings, they can serve as switch case
 * labels.
 */
namespace Codice.Client.BaseCommands.Sync
{
    public static class ForeignSource
    {
        public const string GIT = "git";
        public const string P4 = "p4";
        public const string P4MULTIBRANCH = "p4multibranch";
    }
}
