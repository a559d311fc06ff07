/*
 * Holds the owner type choice, author or committer, for synced commits.
 */
namespace Codice.Client.BaseCommands.Sync
{
    public static class SyncCommit
    {
        public enum PlasticOwnerType
        {
            Author, Committer
        }
    }
}
