using System.Collections.Generic;

namespace Codice.Utils
{
    /// <summary>
    /// Grows a dictionary's storage ahead of the inserts that need it, so big caches are
    /// rehashed once per growth instead of while they are being filled.
    /// </summary>
    public static class ResizeDictionary
    {
        /// <summary>
        /// Doubles the storage when the next insert would not fit; true when it grew.
        /// </summary>
        public static bool ResizeIfFull<TKey, TValue>(Dictionary<TKey, TValue> dictionary)
        {
            int capacity = dictionary.EnsureCapacity(0);

            if (dictionary.Count < capacity)
                return false;

            dictionary.EnsureCapacity(GetGrownCapacity(capacity, dictionary.Count + 1));
            return true;
        }

        /// <summary>
        /// Grows the storage, at least doubling it, when count more entries would not fit.
        /// </summary>
        public static bool ResizeIfNeededForAdding<TKey, TValue>(
            int count, Dictionary<TKey, TValue> dictionary)
        {
            int capacity = dictionary.EnsureCapacity(0);
            int needed = dictionary.Count + count;

            if (needed <= capacity)
                return false;

            dictionary.EnsureCapacity(GetGrownCapacity(capacity, needed));
            return true;
        }

        /// <summary>
        /// Makes room for exactly count more entries.
        /// </summary>
        public static void EnsureCapacityForAdding<TKey, TValue>(
            int count, Dictionary<TKey, TValue> dictionary)
        {
            dictionary.EnsureCapacity(dictionary.Count + count);
        }

        /// <summary>
        /// Makes room for count more entries and a quarter more on top, for the inserts that
        /// come after the load.
        /// </summary>
        public static void EnsureCapacityForAddingPlusFreeSpace<TKey, TValue>(
            int count, Dictionary<TKey, TValue> dictionary)
        {
            long needed = dictionary.Count + (long)count;
            long withFreeSpace = needed + needed / FREE_SPACE_DIVISOR;

            dictionary.EnsureCapacity((int)System.Math.Min(withFreeSpace, int.MaxValue));
        }

        static int GetGrownCapacity(int capacity, int needed)
        {
            long doubled = capacity == 0 ? MIN_CAPACITY : (long)capacity * 2;
            long result = System.Math.Max(doubled, needed);

            return (int)System.Math.Min(result, int.MaxValue);
        }

        const int MIN_CAPACITY = 4;
        const int FREE_SPACE_DIVISOR = 4;
    }
}
