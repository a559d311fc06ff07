/*
 * Increments a value by one, wrapping int.MaxValue around to zero instead of overflowing.
 */
namespace PlasticPipe.Udt.Internal
{
    static class AckNumber
    {
        public static int incack(int ackno)
        {
            return ackno == int.MaxValue ? 0 : ackno + 1;
        }
    }
}
