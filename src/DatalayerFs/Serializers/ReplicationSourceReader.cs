using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads ReplicationSourceRow rows: Int32 Id, 16 guid bytes, repository and server strings.
    /// </summary>
    internal static class ReplicationSourceReader
    {
        internal static void Read(ref ReplicationSourceRow row, PlasticBinaryReader reader)
        {
            row.Id = reader.ReadInt32();
            row.Guid = reader.ReadBytes(16);
            row.Repository = reader.ReadString();
            row.Server = reader.ReadString();
        }

        internal static bool IsLive(ref ReplicationSourceRow row)
        {
            return row.Id != -1;
        }
    }
}
