/*
 * Compares by object identity, ignoring Equals overrides, and hashes with
 * RuntimeHelpers.GetHashCode so the hash agrees with that identity test.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Codice.CM.Common
{
    public class ReferenceEqualityComparer<T> : IEqualityComparer<T> where T: class
    {
        bool IEqualityComparer<T>.Equals(T x, T y)
        {
            return ReferenceEquals(x, y);
        }

        int IEqualityComparer<T>.GetHashCode(T obj)
        {
            return RuntimeHelpers.GetHashCode(obj);
        }
    }
}
