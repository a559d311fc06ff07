using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The file to upload info data file: version 4, rows of FileToUploadInfoRow.
    /// </summary>
    internal static class FileToUploadInfoFileSerializer
    {
        internal const short kFileSerializerType = 4;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<FileToUploadInfoRow>();
    }
}
