/*
 * Compares two byte arrays for equal length and content. Two nulls count as equal and one null as
 * unequal; for example, {1,2} and {1,2,3} differ at the length check.
 */
namespace PlasticPipe.Certificates
{
    static class HashComparer
    {
        internal static bool AreEquals(byte[] hash1, byte[] hash2)
        {
            if (hash1 == null || hash2 == null)
                return hash1 == hash2;

            if (hash1.Length != hash2.Length)
                return false;

            for (int i = 0; i < hash1.Length; i++)
            {
                if (hash1[i] != hash2[i])
                    return false;
            }

            return true;
        }
    }
}
