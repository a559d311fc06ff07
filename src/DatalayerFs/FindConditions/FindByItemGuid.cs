/*
 * Compares an item row's Guid bytes with Guid.ToByteArray() output taken once at construction.
 */
using System;

using Codice.CM.Common;

using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Matches the item with the given GUID.
    /// </summary>
    internal class FindByItemGuid : IFindCondition<ItemRow>
    {
        /// <summary>
        /// Holds 16 bytes in ToByteArray order; the row's Guid bytes must follow the same layout to
        /// compare equal.
        /// </summary>
        private byte[] mTargetGuid;

        internal FindByItemGuid(Guid guid)
        {
            mTargetGuid = guid.ToByteArray();
        }

        unsafe bool IFindCondition<ItemRow>.Matches(ref ItemRow current)
        {
            fixed (byte* guidPtr = current.Guid)
            {
                // Returns at the first differing byte; all 16 bytes must be equal to match.
                for (int i = 0; i < mTargetGuid.Length; i++)
                {
                    if (guidPtr[i] != mTargetGuid[i])
                    {
                        return false;
                    }
                }

                return true;
            }
        }
    }

}
