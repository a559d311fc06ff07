/*
 * Exposes only a cache-clearing call for a tree node finder.
 */
namespace Codice.Client.Common
{
    public interface ICachedTreeNodeFinder
    {
        void ClearCache();
    }
}
