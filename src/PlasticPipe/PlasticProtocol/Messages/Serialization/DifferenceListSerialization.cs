using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    /// <summary>
    /// The difference lists of a merge tree in the version 0 layout (no revision GUIDs, hashes
    /// as strings), as ItemHandlerMessagesSerialization.Merge writes and reads them.
    /// </summary>
    internal static class DifferenceListSerialization
    {
        internal static void Serialize<T>(this List<T> differences, PlasticBinaryWriter writer)
            where T : Difference
        {
            SerializeMergeResult.SerializeDifferenceList(
                differences, false, SerializeHashInfo.Options.None, writer);
        }

        internal static void Deserialize<T>(this List<T> differences, PlasticBinaryReader reader)
            where T : Difference
        {
            SerializeMergeResult.DeserializeDifferenceList(
                differences, false, SerializeHashInfo.Options.None, reader);
        }
    }
}
