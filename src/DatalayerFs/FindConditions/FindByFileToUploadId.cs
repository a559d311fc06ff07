/*
 * Matches the upload row whose 16-byte Id equals a given GUID, comparing it as two 64-bit words
 * instead of byte by byte. The constructor splits Guid.ToByteArray() into low and high halves
 * once, and Matches reads current.Id the same way.
 */
using System;

using Codice.CM.Common;

using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByFileToUploadId : IFindCondition<FileToUploadInfoRow>
    {
        internal unsafe FindByFileToUploadId(Guid id)
        {
            byte[] idBytes = id.ToByteArray();
            fixed (byte* ptr = idBytes)
            {
                mIdLow = *((long*)ptr);
                mIdHigh = *((long*)(ptr + 8));
            }
        }

        unsafe bool IFindCondition<FileToUploadInfoRow>.Matches(
            ref FileToUploadInfoRow current)
        {
            fixed (byte* ptr = current.Id)
            {
                return (mIdLow == *(long*)ptr) && (mIdHigh == *(long*)(ptr + 8));
            }
        }

        readonly long mIdLow;
        readonly long mIdHigh;
    }
}
