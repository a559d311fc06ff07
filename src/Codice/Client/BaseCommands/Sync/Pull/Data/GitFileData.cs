/*
 * Path of a fetched blob's temporary file and the size GetFile reported for it.
 */
namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    public class GitFileData
    {
        public string Path;
        public long Size;
    }
}
