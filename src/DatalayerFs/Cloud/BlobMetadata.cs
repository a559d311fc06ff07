using System.Globalization;

namespace DatalayerFs.Cloud
{
    //
    // Accepted key names must be a C# identifier: https://msdn.microsoft.com/en-us/library/c9hbtkz7.aspx.
    //
    /// <summary>
    /// Stores the blob metadata key names and some values. The names represent valid
    /// C# identifiers so we make it easy to build strongly typed wrappers so using a
    /// reserved name brings a compile error.
    /// https://msdn.microsoft.com/es-es/library/azure/dd179404.aspx
    /// </summary>
    internal static class BlobMetadata
    {
        internal const string IS_LAST_METADATA_NAME = "islast";
        internal const string COMPRESSION_METADATA_NAME = "compression";

        internal static string GetMetadataValueFromCompression(short compression)
        {
            return compression.ToString(CultureInfo.InvariantCulture);
        }

        internal static string GetMetadataValueFromIsLast(bool bIsLast)
        {
            // Values are stored as "T" or "F".
            return bIsLast ? FLAG_TRUE : FLAG_FALSE;
        }

        internal static short GetCompressionFromMetadataValue(string compression)
        {
            // short.Parse throws on null or non-numeric text.
            return short.Parse(compression, CultureInfo.InvariantCulture);
        }

        internal static bool GetIsLastFromMetadataValue(string islast)
        {
            // Anything other than "T", null included, reads as false.
            return islast == FLAG_TRUE;
        }

        /// <summary>
        /// Each key character counts twice. With the fixed overhead of 149, a 40 character key
        /// gives 149 + 80 = 229.
        /// </summary>
        internal static uint GetBlobMetadataSize(ushort blobKeyLength)
        {
            // VIP: This is just an approximation, it doesn't take in mind
            // any client side encryption or any future metadata addition !!!
            return (uint)(BLOB_METADATA_OVERHEAD_WITHOUT_BLOBNAME + (2 * blobKeyLength));
        }

        /// <summary>
        /// 63 + 64 + (6 + 1 + 3) + (11 + 1) = 149 bytes.
        /// </summary>
        static readonly int BLOB_METADATA_OVERHEAD_WITHOUT_BLOBNAME =
            63 +                        // IN Microsoft.Azure.Storage.Blob.Protocol.BlobAttributes

                                        // We approximate the iso8601 date with a 64.
            64 +                        // IN Microsoft.Azure.Storage.Blob.Protocol.BlobAttributes

            IS_LAST_METADATA_NAME.Length + 1 + 3 +                 // IN Microsoft.Azure.Storage.Blob.Protocol.BlobAttributes
            COMPRESSION_METADATA_NAME.Length + 1;                   // IN Microsoft.Azure.Storage.Blob.Protocol.BlobAttributes

        const string FLAG_TRUE  = "T";
        const string FLAG_FALSE = "F";
    }
}
