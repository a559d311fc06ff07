using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// A user subscription to a repository object.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct SubscriptionRow
    {
        internal const Int16 VERSION = 1;

        internal int UserId;
        internal int RepId;
        internal int RepDeprecatedModuleId;
        internal byte Type;
        internal byte ObjectType;
        internal int ObjectId;

        internal const int StructSize = 18;

        internal static readonly SubscriptionRow Empty = new SubscriptionRow { UserId = -1 };

        internal static bool IsEmpty(ref SubscriptionRow row)
        {
            return row.UserId == Empty.UserId;
        }
    }
}
