using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// The notification subscription of a user to a repository, and its type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct SubscriptionRow
    {
        internal const Int16 VERSION = 1;

        internal int UserId;
        internal byte Type;

        internal const int StructSize = 5;

        internal static readonly SubscriptionRow Empty = new SubscriptionRow { UserId = -1 };

        internal static bool IsEmpty(ref SubscriptionRow row)
        {
            return row.UserId == Empty.UserId;
        }
    }
}
