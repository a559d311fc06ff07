/*
 * Per-user byte and operation counters. Sequential layout with one-byte packing keeps fields in
 * declared order with no padding, giving the struct a fixed byte size.
 */
using System.Runtime.InteropServices;

namespace Codice.CM.Server.Usage
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct UserUsage
    {
        internal ulong SentBytes;
        internal ulong ReceivedBytes;
        internal uint CheckinsCount;
        internal uint PushesCount;
        internal uint PullsCount;
        internal uint DiffsCount;
        internal uint MergesCount;
        internal uint BranchExplorersCount;
        internal uint DeletedChangesetsCount;
        internal ulong IgnoredSentBytes;
        internal ulong IgnoredReceivedBytes;

        /// <summary>
        /// Sum of field sizes with no padding: two ulongs (16) plus seven uints (28) plus two
        /// ulongs (16) gives 60. Adding, removing or retyping a field must change this.
        /// </summary>
        internal const int StructSize = 60;
    }
}
