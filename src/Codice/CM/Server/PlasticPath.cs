/*
 * Wraps string.StartsWith using its default culture-sensitive comparison.
 */
namespace Codice.CM.Server
{
    public class PlasticPath
    {
        public static bool StartsWith(string strA, string strB) { return strA.StartsWith(strB); }
    }
}
