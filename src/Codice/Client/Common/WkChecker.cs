/*
 * IsWkConfigDir returns false for every name passed in.
 */
namespace Codice.Client.Common
{
    internal static class WkChecker
    {
        internal static bool IsWkConfigDir(string name)
        {
            return false;
        }
    }
}
