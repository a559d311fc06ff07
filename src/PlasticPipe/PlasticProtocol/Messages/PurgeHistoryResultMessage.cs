/*
 * Sends a page of purge history results, starting with a version and a flag telling whether the
 * whole result is null. After start, limit and total comes the entry count, where -1 stands for a
 * null History and 0 for an empty one. An owner table is written only when there are entries,
 * followed by the entries themselves. Each distinct owner goes once into that table and entries
 * refer to it by position, which CalculateSeidIndex and SerializeSeidsIndex keep aligned with the
 * array DeserializeSeidsIndex rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Purge;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class PurgeHistoryResultMessage : INetworkMessage
  {
    internal byte Version;

    internal PurgeHistoryResult HistoryResult;

    public void Serialize(PlasticBinaryWriter writer)
    {
      MethodVersion.Serialize(writer, Version);

      SerializeHistoryResult(HistoryResult, writer);
    }

    public void Deserialize(PlasticBinaryReader reader)
    {
      Version = MethodVersion.DeserializeCheckVersionZero(reader);

      HistoryResult = DeserializeHistoryResult(reader);
    }

    static void SerializeHistoryResult(
      PurgeHistoryResult historyResult,
      PlasticBinaryWriter writer)
    {
      // True means the result is null, and the reader stops right after this flag.
      writer.WriteBool(historyResult == null);

      if (historyResult == null)
        return;

      writer.WriteInt32(historyResult.Start);
      writer.WriteInt32(historyResult.Limit);
      writer.WriteInt32(historyResult.Total);

      if (historyResult.History == null)
      {
        writer.WriteInt32(-1);
        return;
      }

      writer.WriteInt32(historyResult.History.Count);

      // An empty list writes no owner table, and the reader returns before trying to read one.
      if (historyResult.History.Count == 0)
        return;

      Dictionary<SEID, int> seidsIndex = CalculateSeidIndex(
        historyResult.History);

      SerializeSeidsIndex(seidsIndex, writer);

      foreach (PurgeHistoryEntry entry in historyResult.History)
      {
        SerializePurgeHistoryEntry(entry, seidsIndex, writer);
      }
    }

    static PurgeHistoryResult DeserializeHistoryResult(
      PlasticBinaryReader reader)
    {
      bool isResultNull = reader.ReadBoolean();

      if (isResultNull)
        return null;

      var historyResult = new PurgeHistoryResult();

      historyResult.Start = reader.ReadInt32();
      historyResult.Limit = reader.ReadInt32();
      historyResult.Total = reader.ReadInt32();

      int historyEntryCount = reader.ReadInt32();
      // -1 returns without assigning History, mirroring a null list on the writer.
      if (historyEntryCount == -1)
        return historyResult;

      historyResult.History = 
        new List<PurgeHistoryEntry>();

      if (historyEntryCount == 0)
        return historyResult;
      
      // The table sits between the count and the first entry, exactly where SerializeHistoryResult
      // wrote it.
      SEID[] seidsIndex = DeserializeSeidsIndex(reader);

      for (int i = 0; i < historyEntryCount; i++)
      {
        historyResult.History.Add(DeserializePurgeHistoryEntry(
          seidsIndex, reader));
      }

      return historyResult;
    }

    static void SerializePurgeHistoryEntry(
      PurgeHistoryEntry entry,
      Dictionary<SEID, int> seidIndex,
      PlasticBinaryWriter writer)
    {
      SerializedObjectManager.SerializeGUID(entry.Id, writer);
      writer.WriteString(entry.RepositoryName);
      writer.WriteByte((byte)entry.Status);
      // The owner is written as its table position, or -1 for none; every non-null owner is in
      // seidIndex because CalculateSeidIndex indexed the same entries.
      writer.WriteInt32(entry.Owner == null ? -1 : seidIndex[entry.Owner]);
      // All three timestamps are sent as ticks and rebuilt on read with DateTimeKind.Utc.
      writer.WriteInt64(entry.CalculationUtcTimeStamp.Ticks);
      writer.WriteInt64(entry.StartUtcTimeStamp.Ticks);
      writer.WriteInt64(entry.EndUtcTimeStamp.Ticks);

      // A null FileTypes list is written as -1 and comes back null, unlike an empty list, which is
      // written as 0.
      if (entry.FileTypes == null)
      {
        writer.WriteInt32(-1);
        return;
      }

      writer.WriteInt32(entry.FileTypes.Count);

      foreach (PurgeHistoryEntry.FileType fileType in entry.FileTypes)
      {
        writer.WriteString(fileType.Extension);
        writer.WriteInt64(fileType.StorageSizeInBytes);
        writer.WriteInt32(fileType.NumRevisions);
      }
    }

    static PurgeHistoryEntry DeserializePurgeHistoryEntry(
      SEID[] seidsIndex,
      PlasticBinaryReader reader)
    {
      var entry = new PurgeHistoryEntry();

      entry.Id = SerializedObjectManager.DeserializeGUID(reader);
      entry.RepositoryName = reader.ReadString();
      entry.Status = (PurgeStatus)reader.ReadByte();
      int seidIndex = reader.ReadInt32();
      // -1 restores a null owner; any other value indexes the array read from the table.
      entry.Owner = seidIndex == -1 ? null : seidsIndex[seidIndex];
      entry.CalculationUtcTimeStamp = new DateTime(
        reader.ReadInt64(), DateTimeKind.Utc);
      entry.StartUtcTimeStamp = new DateTime(
        reader.ReadInt64(), DateTimeKind.Utc);
      entry.EndUtcTimeStamp = new DateTime(
        reader.ReadInt64(), DateTimeKind.Utc);

      int fileTypeCount = reader.ReadInt32();
      if (fileTypeCount == -1)
        return entry;

      entry.FileTypes = new List<PurgeHistoryEntry.FileType>();

      for (int j = 0; j < fileTypeCount; j++)
      {
        var fileType = new PurgeHistoryEntry.FileType();

        fileType.Extension = reader.ReadString();
        fileType.StorageSizeInBytes = reader.ReadInt64();
        fileType.NumRevisions = reader.ReadInt32();

        entry.FileTypes.Add(fileType);
      }

      return entry;
    }

    /// <summary>
    /// Gives positions in first-seen order, using the current count as the next position; owners A,
    /// B, A, null give A=0 and B=1, and the null is skipped.
    /// </summary>
    static Dictionary<SEID, int> CalculateSeidIndex(
    List<PurgeHistoryEntry> historyEntries)
    {
      var seidsIndex = new Dictionary<SEID, int>();

      foreach (PurgeHistoryEntry entry in historyEntries)
      {
        if (entry.Owner == null)
          continue;

        if (!seidsIndex.ContainsKey(entry.Owner))
          seidsIndex[entry.Owner] = seidsIndex.Count;
      }

      return seidsIndex;
    }

    static void SerializeSeidsIndex(
      Dictionary<SEID, int> seidsIndex,
      PlasticBinaryWriter writer)
    {
      writer.WriteInt32(seidsIndex.Count);

      // Sorting by position makes the write order equal the positions, so element i of the
      // reader's array is the SEID that got position i here.
      foreach (KeyValuePair<SEID, int> seidEntry in seidsIndex.OrderBy(
        entry => entry.Value))
      {
        SerializedSecurityObjectManager.SerializeSEID(seidEntry.Key, writer);
      }
    }

    static SEID[] DeserializeSeidsIndex(PlasticBinaryReader reader)
    {
      int seidsCount = reader.ReadInt32();

      var seidsIndex = new List<SEID>();

      for (int i = 0; i < seidsCount; i++)
      {
        seidsIndex.Add(SerializedSecurityObjectManager.DeserializeSEID(
          reader));
      }

      return seidsIndex.ToArray();
    }
  }
}
