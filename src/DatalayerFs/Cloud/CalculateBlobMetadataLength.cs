/*
 * Estimates the metadata size of a blob whose key is a prefix, the decimal revision id, a
 * one-character separator and the decimal segment number. It computes that key length and passes
 * it to BlobMetadata.GetBlobMetadataSize.
 */
using System;

namespace DatalayerFs.Cloud
{
    internal static class CalculateBlobMetadataLength
    {
        internal static uint Calculate(long revId, ulong segment, int blobRepPrefixLength)
        {
            // Example: revId 1234 and segment 7 give 4 + 1 + 1 = 6 characters, added to the prefix
            // length.
            double blobMetadataLength = GetNumberLengthForLong(revId) + (double)GUID_REV_ID_SEPARATOR_LENGTH + GetNumberLengthForULong(segment);
            int blobKeyLength = (int)(blobRepPrefixLength + blobMetadataLength);

            return BlobMetadata.GetBlobMetadataSize((ushort)blobKeyLength);
        }

        static double GetNumberLengthForULong(ulong number)
        {
            if (number < 10)
                return 1;

            return Math.Floor(Math.Log10(number) + 1);
        }

        static double GetNumberLengthForLong(long number)
        {
            if (number < 10)
                return 1;

            return Math.Floor(Math.Log10(number) + 1);
        }

        const int GUID_REV_ID_SEPARATOR_LENGTH = 1;
    }
}
