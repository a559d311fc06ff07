/*
 * Reads the blob target repositories file, a run of variable-length records, each a server string
 * followed by the UInt32 id and the UInt32 module id. Each record is keyed by the stream position
 * where it starts.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers.Workspaces.UvcsConnection
{
    /// <summary>
    /// Reads the blob target repositories file that BlobMappingRow.VcsTargetRepOffset points into.
    /// </summary>
    internal static class BlobMappingReader
    {
        internal static Dictionary<int, RepIdSpecRow> ReadRepIdSpecByOffsets(LockedStorageFile repsFile)
        {
            Dictionary<int, RepIdSpecRow> result = new Dictionary<int, RepIdSpecRow>();

            long length;
            PlasticBinaryReader reader = repsFile.AcquireBinaryReader(out length);
            try
            {
                Stream stream = reader.GetInnerStream();

                // Each key is the position taken before its record is read, so an empty file gives
                // an empty dictionary and two equal records still get two keys.
                while (stream.Position < length)
                {
                    int offset = (int)stream.Position;
                    result[offset] = ReadRepIdSpec(reader);
                }

                return result;
            }
            finally
            {
                repsFile.ReleaseReader(reader);
            }
        }

        internal static RepIdSpecRow ReadRepIdSpec(PlasticBinaryReader reader)
        {
            string server = reader.ReadString();
            uint id = reader.ReadUInt32();
            uint moduleId = reader.ReadUInt32();
            return new RepIdSpecRow(server, new RepId(id, moduleId));
        }
    }
}
