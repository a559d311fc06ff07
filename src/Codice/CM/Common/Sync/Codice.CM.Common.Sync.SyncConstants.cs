/*
 * Holds the name of the attribute used for Git repository sync.
 */
namespace Codice.CM.Common.Sync
{
    public static class SyncConstants
    {
        public const string GitSyncAttributeName = "git-repo-sync";
    }
}
