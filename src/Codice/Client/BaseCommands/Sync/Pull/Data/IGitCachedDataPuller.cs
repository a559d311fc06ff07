/*
 * Returns the Git file data for a blob string.
 */
namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    public interface IGitCachedDataPuller
    {
        GitFileData GetFile(string blob);
    }
}
