/*
 * Two-way mapping between a numeric revision id and its foreign revision string.
 */
namespace Codice.Client.BaseCommands.Sync
{
    public interface IRevisionTranslator
    {
        string GetForeignRevision(long revId);
        long GetRevisionId(string rev);
    }
}
