/*
 * Provides static entry points for writing and reading security objects. Credentials and single
 * SEIDs are handed to their own serializers. SEID arrays and SEID translation tables are written
 * here as an Int32 count followed by their elements. Each Deserialize method reads the same fields
 * its Serialize counterpart wrote, in the same order.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization
{
    public class SerializedSecurityObjectManager
    {
        public static void SerializeCredentials(
            Credentials authentication, PlasticBinaryWriter writer)
        {
            SerializedCredentials.Serialize(authentication, writer);
        }

        public static Credentials DeserializeCredentials(PlasticBinaryReader reader)
        {
            return SerializedCredentials.Deserialize(reader);
        }

        public static void SerializeSEID(SEID seid, PlasticBinaryWriter writer)
        {
            SerializedSEID.Serialize(seid, writer);
        }

        public static SEID DeserializeSEID(PlasticBinaryReader reader)
        {
            return SerializedSEID.Deserialize(reader);
        }

        public static void SerializeSEIDTranslationTable(
            SEIDTranslationTable table, PlasticBinaryWriter writer)
        {
            // A null table or a null entry list is written as a count of 0, so it reads back as a
            // table whose Entries is an empty array.
            if (table == null || table.Entries == null)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(table.Entries.Length);

            for (int i = 0; i < table.Entries.Length; i++)
            {
                SerializeSEIDTranslationEntry(table.Entries[i], writer);
            }
        }

        public static SEIDTranslationTable DeserializeSEIDTranslationTable(
            PlasticBinaryReader reader)
        {
            int entryCount = reader.ReadInt32();

            SEIDTranslationTable table = new SEIDTranslationTable();
            List<SEIDTranslationEntry> entries = new List<SEIDTranslationEntry>();

            for (int i = 0; i < entryCount; i++)
            {
                entries.Add(DeserializeSEIDTranslationEntry(reader));
            }

            table.Entries = entries.ToArray();

            return table;
        }

        public static void SerializeSEIDTranslationEntry(
            SEIDTranslationEntry entry, PlasticBinaryWriter writer)
        {
            // An entry is only its old name and its new name, and they are read back in the same
            // order.
            writer.WriteString(entry.OldName);
            writer.WriteString(entry.NewName);
        }

        public static SEIDTranslationEntry DeserializeSEIDTranslationEntry(PlasticBinaryReader reader)
        {
            SEIDTranslationEntry entry = new SEIDTranslationEntry();

            entry.OldName = reader.ReadString();
            entry.NewName = reader.ReadString();

            return entry;
        }

        public static void SerializeSEIDArray(SEID[] seids, PlasticBinaryWriter writer)
        {
            // Elements may be null: SerializeSEID writes a marker that DeserializeSEID turns back
            // into null. The element count and positions are therefore kept, and index references
            // into the array still line up.
            writer.WriteInt32(seids.Length);

            for (int i = 0; i < seids.Length; i++)
            {
                SerializeSEID(seids[i], writer);
            }
        }

        public static SEID[] DeserializeSEIDArray(PlasticBinaryReader reader)
        {
            // Same layout as SerializeSeids.DeserializeSeidArray: an Int32 count, then that many
            // SEIDs.
            int elementCount = reader.ReadInt32();
            List<SEID> seids = new List<SEID>();

            for (int i = 0; i < elementCount; i++)
            {
                seids.Add(DeserializeSEID(reader));
            }

            return seids.ToArray();
        }
    }
}
