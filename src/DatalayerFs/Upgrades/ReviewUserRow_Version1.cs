using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Upgrades
{
    /// <summary>
    /// A review user row as the version 1 review users file stores it (10 bytes): the review,
    /// the user, the user type and the review status. The review upgrade writes one per assignee
    /// of a version 1 review.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct ReviewUserRow_Version1
    {
        internal int ReviewId;
        internal int UserId;
        internal byte Type;
        internal byte Status;

        internal ReviewUserRow_Version1(int reviewId, int userId, byte type, byte status)
        {
            ReviewId = reviewId;
            UserId = userId;
            Type = type;
            Status = status;
        }
    }
}
