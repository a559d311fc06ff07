/*
 * Deserializes xlinks from the repository xlink data file. It seeks to each given value as a byte
 * position from the start of the file and returns the results in input order.
 */
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace DatalayerFs.Serializers.Tree
{
    internal static class XlinkReader
    {
        internal static List<Xlink> ReadXlinks(
            RepId repId,
            List<int> xlinkOffsets,
            LockedStorageFile xlinksFile)
        {
            long bytes;
            PlasticBinaryReader reader = xlinksFile.AcquireBinaryReader(out bytes);

            try
            {
                List<Xlink> result = new List<Xlink>();

                for (int i = 0; i < xlinkOffsets.Count; i++)
                {
                    reader.Seek(xlinkOffsets[i], System.IO.SeekOrigin.Begin);
                    result.Add(SerializedObjectManager.DeserializeXlink(reader));
                }

                return result;
            }
            finally
            {
                // The reader goes back to the locked file even when deserialization throws.
                xlinksFile.ReleaseReader(reader);
            }
        }
    }
}
