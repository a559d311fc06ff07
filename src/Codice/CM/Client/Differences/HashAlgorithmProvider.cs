/*
 * Hands out an MD5 hash object by default, and SHA-1 instead on every call after SetFIPSCompliant
 * sets a static flag that nothing in this class clears.
 */
using System.Security.Cryptography;

namespace Codice.CM.Client.Differences
{
    public static class HashAlgorithmProvider
    {
        public static HashAlgorithm GetHashAlgorithm()
        {
            if (mbIsFIPSCompliant)
                return new SHA1CryptoServiceProvider();

            return new MD5CryptoServiceProvider();
        }

        public static void SetFIPSCompliant()
        {
            mbIsFIPSCompliant = true;
        }

        static bool mbIsFIPSCompliant;
    }
}
