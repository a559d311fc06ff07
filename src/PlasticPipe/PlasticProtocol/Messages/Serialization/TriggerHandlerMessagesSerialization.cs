/*
 * Reads and writes trigger descriptions in the binary protocol, either one at a time or as a
 * counted array. Each entry has a fixed field order: id, name, position, type, event type, path,
 * filter, owner and an optional repository type byte. Two boolean flags decide whether the type is
 * mapped to the older numbering and whether the repository byte is present, so reader and writer
 * must be called with matching flags. The array form writes owners as short indexes into a table
 * appended after the entries, while the single form writes the owner inline, so the two encodings
 * are not interchangeable.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages;
namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class TriggerHandlerMessagesSerialization
    {
        public static TriggerInfo DeserializeTriggerInfo(PlasticBinaryReader reader,
            bool bConvertTriggerTypeFromFive,
            bool bReadRepositoryType)
        {
            long triggerId = reader.ReadInt64();
            // An id equal to the null sentinel stands for a null trigger, and no further fields
            // follow it.
            if (triggerId == DESERIALIZE_TRIGGERINFO_NULL_FLAG)
            {
                return null;
            }
            var result = new TriggerInfo();
            result.Id = triggerId;
            result.Name = reader.ReadString();
            result.Position = reader.ReadInt32();
            int nTrType = reader.ReadInt32();
            if (bConvertTriggerTypeFromFive)
            {
                result.Type = TriggerTypeConverter.ConvertFrom5_0_To_5_4(nTrType);
            }
            else
            {
                result.Type = (EnumTriggerType)nTrType;
            }

            result.EventType = (EnumTriggerEventType)(reader.ReadInt32());

            result.Path = reader.ReadString();
            result.Filter = reader.ReadString();

            result.Owner = SerializedSecurityObjectManager.DeserializeSEID(reader);
            // When the stream carries no repository byte, the default constant is used instead of
            // reading one.
            result.RepositoryType = (RepositoryType)(
                bReadRepositoryType ?
                reader.ReadByte() :
                DEFAULT_REP_TYPE);
            return result;
        }

        public static void SerializeTriggerInfo(
            TriggerInfo trInfo,
            PlasticBinaryWriter writer,
            bool bConvertTriggerTypeToFive,
            bool bWriteRepositoryType)
        {
            if (trInfo == null)
            {
                writer.WriteInt64(DESERIALIZE_TRIGGERINFO_NULL_FLAG);
                return;
            }

            writer.WriteInt64(trInfo.Id);
            // Null strings are written as empty and are also replaced on the passed object itself,
            // so the caller sees the change afterwards.
            if (trInfo.Name == null)
                trInfo.Name = string.Empty;
            writer.WriteString(trInfo.Name);
            writer.WriteInt32(trInfo.Position);

            if (bConvertTriggerTypeToFive)
            {
                writer.WriteInt32(TriggerTypeConverter.ConvertFrom5_4_To_5_0(
                    trInfo.Type));
            }
            else
            {
                writer.WriteInt32((int)trInfo.Type);
            }

            writer.WriteInt32((int)trInfo.EventType);

            if (trInfo.Path == null)
                trInfo.Path = string.Empty;
            writer.WriteString(trInfo.Path);

            if (trInfo.Filter == null)
                trInfo.Filter = string.Empty;
            writer.WriteString(trInfo.Filter);

            SerializedSecurityObjectManager.SerializeSEID(
                trInfo.Owner, writer);

            // Stopping here leaves the stream in the shape expected by readers called without the
            // repository flag.
            if (!bWriteRepositoryType)
                return;

            writer.WriteByte((byte)(trInfo.RepositoryType));
        }

        public static void SerializeTriggerInfoArray(
            TriggerInfo[] trInfos,
            PlasticBinaryWriter writer,
            bool bConvertTriggerTypeToFive,
            bool bWriteRepositoryType)
        {
            // A null array and an empty one both encode as count 0, and both read back as an empty
            // array.
            if (trInfos == null || trInfos.Length == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(trInfos.Length);

            // Collects each owner so that every entry writes only a short index, and the shared
            // table of owners is written once after the loop.
            Dictionary<SEID, short> cachedSEIDs = new Dictionary<SEID, short>();

            foreach (TriggerInfo trInfo in trInfos)
            {
                if (trInfo == null)
                {
                    // A null element writes only the sentinel, matching the reader's check, which
                    // happens before any other field is read.
                    writer.WriteInt64(DESERIALIZE_TRIGGERINFO_NULL_FLAG);
                    continue;
                }

                writer.WriteInt64(trInfo.Id);
                writer.WriteString(trInfo.Name ?? string.Empty);
                writer.WriteInt32(trInfo.Position);

                if (bConvertTriggerTypeToFive)
                {
                    writer.WriteInt32(TriggerTypeConverter.ConvertFrom5_4_To_5_0(
                        trInfo.Type));
                }
                else
                {
                    writer.WriteInt32((int)trInfo.Type);
                }

                writer.WriteInt32((int)trInfo.EventType);

                writer.WriteString(trInfo.Path ?? string.Empty);
                writer.WriteString(trInfo.Filter ?? string.Empty);

                writer.WriteInt16(SerializeSeids.GetOrAddSeidIndexFromCache(trInfo.Owner, cachedSEIDs));

                if (bWriteRepositoryType)
                    writer.WriteByte((byte)(trInfo.RepositoryType));
            }

            // The owner table must come after all entries, because the reader resolves indexes
            // only once every entry is read.
            SerializeSeids.SerializeSeidIndexCache(cachedSEIDs, writer);
        }

        public static TriggerInfo[] DeserializeTriggerInfoArray(
            PlasticBinaryReader reader,
            bool bConvertTriggerTypeFromFive,
            bool bReadRepositoryType)
        {
            int nTriggersCount = reader.ReadInt32();

            // A negative count can only come from a corrupt or mismatched stream, and it stops the
            // read before anything is allocated.
            if (nTriggersCount < 0)
                throw new Exception(
                    "Invalid trigger count: " + nTriggersCount.ToString());

            if (nTriggersCount == 0)
                return new TriggerInfo[0];

            SerializedObjectManager manager =
                new SerializedObjectManager(
                    new Dictionary<SEID, short>(), true, true);

            List<TriggerInfo> result = new List<TriggerInfo>();
            for (int i = 0; i < nTriggersCount; i++)
            {
                long triggerId = reader.ReadInt64();
                if (triggerId == DESERIALIZE_TRIGGERINFO_NULL_FLAG)
                {
                    result.Add(null);
                    continue;
                }

                var triggerInfo = new TriggerInfo();
                triggerInfo.Id = triggerId;
                triggerInfo.Name = reader.ReadString();
                triggerInfo.Position = reader.ReadInt32();

                int nTrType = reader.ReadInt32();
                if (bConvertTriggerTypeFromFive)
                {
                    triggerInfo.Type = TriggerTypeConverter.ConvertFrom5_0_To_5_4(
                        nTrType);
                }
                else
                {
                    triggerInfo.Type = (EnumTriggerType)nTrType;
                }

                triggerInfo.EventType = (EnumTriggerEventType)(reader.ReadInt32());

                triggerInfo.Path = reader.ReadString();
                triggerInfo.Filter = reader.ReadString();

                // The owner is held temporarily as an SEID built from the index text; for example,
                // index 3 becomes an SEID with text 3. It is swapped for the real owner once the
                // table has been read.
                triggerInfo.Owner = new SEID(reader.ReadInt16().ToString(), false);
                triggerInfo.RepositoryType = (RepositoryType)(
                    bReadRepositoryType ?
                    reader.ReadByte() :
                    DEFAULT_REP_TYPE);

                result.Add(triggerInfo);
            }

            // The owner table follows the entries in the stream, so it can only be read here,
            // after the loop.
            SEID[] deserializedSeids = SerializeSeids.DeserializeSeidArray(reader);

            foreach (TriggerInfo tr in result)
            {
                // Null entries keep their place in the result so that positions match the writer's
                // array.
                if (tr == null)
                    continue;

                tr.Owner = SerializeSeids.ResolveSeidField(tr.Owner, deserializedSeids);
            }

            return result.ToArray();
        }

        internal static class TriggerTypeConverter
        {
            /// <summary>
            /// Old values 0 and 1 keep their meaning, 2 has no counterpart and throws, and higher
            /// values move down by one; for example, 3 becomes 2 and 4 becomes 3.
            /// </summary>
            internal static EnumTriggerType ConvertFrom5_0_To_5_4(int triggerType_5_0)
            {
                if (triggerType_5_0 < 2)
                {
                    return (EnumTriggerType)(triggerType_5_0);
                }

                if (triggerType_5_0 == 2)
                {
                    throw new Exception("Checkout trigger doesn't exist in Plastic >= 5.4");
                }

                return (EnumTriggerType)(triggerType_5_0 - 1);
            }

            /// <summary>
            /// Inverse mapping for non-negative values: 0 and 1 stay the same, and anything from 2
            /// up moves up by one, so 2 becomes 3. The old value 2 is therefore never produced.
            /// </summary>
            internal static int ConvertFrom5_4_To_5_0(EnumTriggerType type)
            {
                int nType = (int)(type);
                if (nType >= 0 && nType < 2)
                {
                    return nType;
                }

                return nType + 1;
            }
        }

        /// <summary>
        /// Written in place of an id, so a real trigger with this id would be read back as null.
        /// </summary>
        const long DESERIALIZE_TRIGGERINFO_NULL_FLAG = -5;
        const byte DEFAULT_REP_TYPE = 1;
    }
}
