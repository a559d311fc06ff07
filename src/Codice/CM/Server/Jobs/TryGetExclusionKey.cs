/*
 * Delegate that tries to derive a numeric exclusion key from a parameters string, returning false
 * when it produces none.
 */
namespace Codice.CM.Server.Jobs
{
    public delegate bool TryGetExclusionKey(string parameters, out long key);
}
