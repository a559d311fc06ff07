using System;

using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.GitRepo.Data.Upload
{
    /// <summary>
    /// Second stage of the upload of new git data: compresses a segment with zlib, in place, when
    /// that makes it smaller. The bytes saved are given back to the size limit at once, because
    /// the storer releases only the stored (compressed) length.
    /// </summary>
    internal static class Compressor
    {
        internal static void Compress(ObjectData objectData, UploadingSizeLimit sizeLimit)
        {
            if (objectData.DataLen <= 0)
                return;

            if (objectData.CompressionType != (short)EnumCompressionType.None)
                return;

            int originalLength = objectData.DataLen;
            int compressedLength = Compression.GetInitialCompressedLength(originalLength);
            byte[] compressed = new byte[compressedLength];

            if (!Compression.TryCompressWithZlib(
                    objectData.Data, originalLength, compressed, ref compressedLength))
                return;

            objectData.Data = compressed;
            objectData.DataLen = compressedLength;
            objectData.CompressionType = (short)EnumCompressionType.ZLib;

            sizeLimit.RemoveSize(originalLength - compressedLength);
        }
    }
}
