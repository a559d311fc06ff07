/*
 * Makes sure a spec starts with the given prefix and prepends it unless the prefix is forced. A
 * null spec fails, 'main' with 'br:' becomes 'br:main', and a forced prefix that is missing fails.
 */
namespace Codice.Client.Common.Specs
{
    internal static class SpecPreffixChecker
    {
        internal static bool Check(bool bForcePreffix, string preffix, ref string spec)
        {
            if (spec == null)
                return false;

            bool bHasPreffix = spec.StartsWith(preffix);

            if (bHasPreffix)
                return true;

            if (bForcePreffix)
                return false;

            spec = preffix + spec;
            return true;
        }
    }
}
