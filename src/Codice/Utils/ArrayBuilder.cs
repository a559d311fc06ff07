/*
 * Builds an array of size elements with every slot set to value; for a reference type, every slot
 * holds the same object.
 */
namespace Codice.Utils
{
    public static class ArrayBuilder
    {
        public static T[] BuildArray<T>(int size, T value)
        {
            T[] result = new T[size];

            for (int i = 0; i < size; i++)
                result[i] = value;

            return result;
        }
    }
}
