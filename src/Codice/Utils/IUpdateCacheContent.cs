namespace Codice.Utils
{
    /// <summary>
    /// A cache that can reload its content when its source has changed; true when it did.
    /// </summary>
    public interface IUpdateCacheContent
    {
        bool UpdateContentIfNeeded();
    }
}
