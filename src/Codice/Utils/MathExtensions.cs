/*
 * Clamp limits value to the range [minimum, maximum]; for example, Clamp(12, 0, 10) returns 10 and
 * Clamp(-3, 0, 10) returns 0.
 */
namespace Codice.Utils
{
    public static class MathExtensions
    {
        public static int Clamp(
            int value,
            int minimum,
            int maximum)
        {
            if (value < minimum)
                return minimum;
            if (value > maximum)
                return maximum;
            return value;
        }
    }
}
