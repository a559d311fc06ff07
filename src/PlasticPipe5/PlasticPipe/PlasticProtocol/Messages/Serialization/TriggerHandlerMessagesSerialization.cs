/*
 * Reads and writes TriggerInfo records on the binary protocol stream, in one of two forms. A
 * single record carries its owner SEID inline, while an array writes each owner as a short index
 * into a SEID table that follows the entries. Both writers put an id of -5 in place of a null
 * trigger, with no further fields after it. The readers must consume fields in exactly the order
 * the writers produce them.
 */
using System;
using System.IO;
using System.Collections.Generic;

using PlasticPipe5.PlasticPipe.PlasticProtocol;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using System.Collections;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class TriggerHandlerMessagesSerialization
    {
        public static TriggerInfo DeserializeTriggerInfo(PlasticBinaryReader reader)
        {
            long id = reader.ReadInt64();

            if (id == -5L)
                return null;

            TriggerInfo trInfo = new TriggerInfo();
            trInfo.Id = id;
            trInfo.Name = reader.ReadString();
            trInfo.Position = reader.ReadInt32();
            trInfo.Type = (EnumTriggerType)reader.ReadInt32();
            trInfo.EventType = (EnumTriggerEventType)reader.ReadInt32();
            trInfo.Path = reader.ReadString();
            trInfo.Filter = reader.ReadString();
            trInfo.Owner = SerializedSecurityObjectManager.DeserializeSEID(reader);

            return trInfo;
        }

        /// <summary>
        /// Null strings are replaced with empty ones on the passed TriggerInfo itself, so writing
        /// changes the caller's object.
        /// </summary>
        public static void SerializeTriggerInfo(
            TriggerInfo trInfo, PlasticBinaryWriter writer)
        {
            if (trInfo == null)
            {
                writer.WriteLong(-5L);
                return;
            }

            writer.WriteLong(trInfo.Id);

            if (trInfo.Name == null)
                trInfo.Name = string.Empty;

            writer.WriteString(trInfo.Name);
            writer.WriteInt(trInfo.Position);
            writer.WriteInt((int)trInfo.Type);
            writer.WriteInt((int)trInfo.EventType);

            if (trInfo.Path == null)
                trInfo.Path = string.Empty;

            writer.WriteString(trInfo.Path);

            if (trInfo.Filter == null)
                trInfo.Filter = string.Empty;

            writer.WriteString(trInfo.Filter);

            SerializedSecurityObjectManager.SerializeSEID(
                trInfo.Owner, writer);
        }

        /// <summary>
        /// A null or empty array writes only a zero count and no SEID table. The reader stops right
        /// after that count, so a null array reads back as an empty one.
        /// </summary>
        public static void SerializeTriggerInfoArray(
            TriggerInfo[] trInfos, PlasticBinaryWriter writer)
        {
            if (trInfos == null || trInfos.Length == 0)
            {
                writer.WriteInt(0);
                return;
            }

            writer.WriteInt(trInfos.Length);

            System.Collections.Hashtable seidCache = new Hashtable();

            foreach (TriggerInfo trInfo in trInfos)
            {
                if (trInfo == null)
                {
                    writer.WriteLong(-5L);
                    continue;
                }

                writer.WriteLong(trInfo.Id);
                // Unlike SerializeTriggerInfo, the ?? operators leave the caller's object
                // unchanged.
                writer.WriteString(trInfo.Name ?? string.Empty);
                writer.WriteInt(trInfo.Position);
                writer.WriteInt((int)trInfo.Type);
                writer.WriteInt((int)trInfo.EventType);
                writer.WriteString(trInfo.Path ?? string.Empty);
                writer.WriteString(trInfo.Filter ?? string.Empty);
                // A short index from GetObjectIdFromCache is written instead of the SEID itself.
                // Equal owners share one entry in seidCache, which is written once after the loop.
                writer.WriteShort(SerializationHelper.GetObjectIdFromCache(trInfo.Owner, seidCache));
            }

            SerializationHelper sh = new SerializationHelper();

            sh.SerializeSEIDHashtable(seidCache, writer);
        }

        public static TriggerInfo[] DeserializeTriggerInfoArray(PlasticBinaryReader reader)
        {
            int iCount = reader.ReadInt32();
            if (iCount == 0)
                return new TriggerInfo[0];

            SerializedObjectManager manager =
                new SerializedObjectManager(new Hashtable(), true, true);

            var trInfoList = new List<TriggerInfo>();

            for (int i = 0; i < iCount; i++)
            {
                long id = reader.ReadInt64();

                if (id == -5L)
                {
                    // Null entries keep their slot, so positions match the written array.
                    trInfoList.Add(null);
                    continue;
                }

                TriggerInfo trInfo = new TriggerInfo();
                trInfo.Id = id;
                trInfo.Name = reader.ReadString();
                trInfo.Position = reader.ReadInt32();
                trInfo.Type = (EnumTriggerType)reader.ReadInt32();
                trInfo.EventType = (EnumTriggerEventType)reader.ReadInt32();
                trInfo.Path = reader.ReadString();
                trInfo.Filter = reader.ReadString();
                // The short index is kept as a placeholder SEID holding its text. It is replaced
                // below once the table that follows all entries has been read.
                trInfo.Owner = new SEID(reader.ReadInt16().ToString(), false);

                trInfoList.Add(trInfo);
            }

            var trInfos = trInfoList.ToArray();

            SerializationHelper sh = new SerializationHelper();

            SEID[] uniqueSEIDs = SerializedSecurityObjectManager.DeserializeSEIDArray(
            reader);

            foreach (TriggerInfo trInfo in trInfos)
            {
                if (trInfo == null)
                    continue;

                trInfo.Owner = sh.ResolveSEIDField(trInfo.Owner, uniqueSEIDs);
            }

            return trInfos;
        }
    }
}
