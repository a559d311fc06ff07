/*
 * Maps a numeric branch id to its branch name.
 */
namespace Codice.Client.BaseCommands
{
    public interface IBranchNameResolver
    {
        string GetBranchName(long brId);
    }
}
