/*
 * Internal contract that derives a string key of a given size from a path.
 */
namespace Codice.CM.Common.Matcher
{
    internal interface IKeyGenerator
    {
        string CalculateKey(string path, int keySize);
    }
}
