/*
 * Carries branch explorer data (branches, changesets, merge links and labels) across the wire. It
 * writes a version byte first and then each list as a count followed by its records. Serialize and
 * Deserialize mirror each other field for field, so a change to one must be made in the other at
 * the same position. Version 0 sends owners only for changesets, as positions in a list of
 * distinct owner data strings written ahead of them. Later versions build one SEID index over
 * branch, changeset and label owners, write it before any record, and store each owner as a
 * reference into it; version 2 also adds a hidden flag per branch.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using System;
using System.Collections.Generic;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class BranchExplorerDataResponseMessage : INetworkMessage
  {
    /// <summary>
    /// Version this message writes unless the caller changes it, and the top of the range
    /// Deserialize accepts.
    /// </summary>
    const byte CmVersion = 2;
    /// <summary>
    /// First version whose branch records carry the IsHidden flag; at version 1 the flag is neither
    /// written nor read.
    /// </summary>
    const byte CmSeidDataVersion = 2;

    /// <summary>
    /// Set by the caller before Serialize to a layout the peer understands; Deserialize overwrites
    /// it with the version read from the stream.
    /// </summary>
    internal byte Version = CmVersion;

    /// <summary>
    /// Must be set before Serialize, with all four lists non-null, since each list's Count is read
    /// without a check.
    /// </summary>
    internal BranchExplorerData BranchExplorerData;

    public BranchExplorerDataResponseMessage()
    {
    }

    public void Serialize(PlasticBinaryWriter writer)
    {
      // The version goes first so the reader knows which of the two layouts below follows.
      MethodVersion.Serialize(writer, Version);

      // Version 0 has no SEID table: branches and labels carry no owner at all, and changesets
      // carry theirs through a string list that SerializeChangesets writes itself.
      if (Version == 0)
      {
        SerializeBranches(
          writer,
          BranchExplorerData.Branches,
          null,
          Version);

        SerializeChangesets(
          writer,
          BranchExplorerData.Changesets,
          null);

        SerializeMergeLinks(
          writer,
          BranchExplorerData.MergeLinks);

        SerializeLabels(
          writer,
          BranchExplorerData.Labels,
          null);

        return;
      }

      // Every owner is indexed before anything else is written, because the table has to precede
      // the records that refer to it.
      var seidIndex = new Dictionary<SEID, short>();
      IndexSeids(
        BranchExplorerData.Branches,
        BranchExplorerData.Changesets,
        BranchExplorerData.Labels,
        seidIndex);

      // Written ahead of the branch records so the reader can build its SEID array before
      // resolving any owner reference.
      SerializeSeids.SerializeSeidIndexCache(
        seidIndex,
        writer);

      // The order branches, changesets, merge links, labels must stay identical to the reads in
      // Deserialize, because the stream has no field markers.
      SerializeBranches(
        writer,
        BranchExplorerData.Branches,
        seidIndex,
        Version);

      SerializeChangesets(
        writer,
        BranchExplorerData.Changesets,
        seidIndex);

      SerializeMergeLinks(
        writer,
        BranchExplorerData.MergeLinks);

      SerializeLabels(
        writer,
        BranchExplorerData.Labels,
        seidIndex);
    }

    public void Deserialize(PlasticBinaryReader reader)
    {
      // Accepts versions from 0 through CmVersion, and the value read picks the same branch
      // Serialize took.
      Version = MethodVersion.DeserializeCheckVersion(
        reader, 0, CmVersion);

      BranchExplorerData = new BranchExplorerData();

      if (Version == 0)
      {
        BranchExplorerData.Branches = DeserializeBranches(
          reader,
          null,
          Version);

        BranchExplorerData.Changesets = DeserializeChangesets(
          reader,
          null);

        BranchExplorerData.MergeLinks = DeserializeMergeLinks(
          reader);

        BranchExplorerData.Labels = DeserializeLabels(
          reader,
          null);

        return;
      }

      // Read at the same point where Serialize wrote the index cache; every later owner reference
      // is resolved against this array.
      var seidIndex = SerializeSeids.DeserializeSeidArray(
        reader);

      BranchExplorerData.Branches = DeserializeBranches(
          reader,
          seidIndex,
          Version);

      BranchExplorerData.Changesets = DeserializeChangesets(
        reader,
        seidIndex);

      BranchExplorerData.MergeLinks = DeserializeMergeLinks(
        reader);

      BranchExplorerData.Labels = DeserializeLabels(
        reader,
        seidIndex);
    }

    /// <summary>
    /// Writes the count, then per branch the fixed fields in exactly the order DeserializeBranches
    /// reads them, with the timestamp as Ticks.
    /// </summary>
    static void SerializeBranches(
        PlasticBinaryWriter writer,
        List<BranchExplorerData.Branch> branches,
        Dictionary<SEID, short> seidIndex,
        byte version)
    {
      writer.WriteInt32(branches.Count);

      foreach (BranchExplorerData.Branch branch in branches)
      {
        writer.WriteInt64(branch.BrId);
        writer.WriteInt64(branch.GuidHigh);
        writer.WriteInt64(branch.GuidLow);
        writer.WriteString(branch.FullName);
        writer.WriteInt64(branch.TimeStamp.Ticks);
        writer.WriteInt64(branch.ParentBrId);
        writer.WriteInt64(branch.HeadCset);
        // Below CmSeidDataVersion the flag is skipped, keeping the layout that version 1 readers
        // expect.
        if (version >= CmSeidDataVersion)
          writer.WriteBool(branch.IsHidden);

        // A null index, as in version 0, means no owner field is written for the branch.
        if (seidIndex != null)
          SerializeSeids.SerializeSeidIndex(
            branch.Owner, seidIndex, writer);
      }
    }

    static List<BranchExplorerData.Branch> DeserializeBranches(
        PlasticBinaryReader reader,
        SEID[] seidIndex,
        byte version)
    {
      int branchesCount = reader.ReadInt32();

      var branches = 
        new List<BranchExplorerData.Branch>();

      for (int i = 0; i < branchesCount;i++)
      {
        var branch = new BranchExplorerData.Branch();

        branch.BrId = reader.ReadInt64();
        branch.GuidHigh = reader.ReadInt64();
        branch.GuidLow = reader.ReadInt64();
        branch.FullName = reader.ReadString();
        // Rebuilt from ticks alone, so the DateTime kind of the sender is not carried across.
        branch.TimeStamp = new DateTime(reader.ReadInt64());
        branch.ParentBrId = reader.ReadInt64();
        branch.HeadCset = reader.ReadInt64();
        if (version >= CmSeidDataVersion) {
          branch.IsHidden = reader.ReadBoolean();
        }

        if (seidIndex != null)
          branch.Owner = SerializeSeids.DeserializeSeidFromIndex(
            seidIndex, reader);

        branches.Add(branch);
      }

      return branches;
    }

    /// <summary>
    /// In version 0 the owner string list is written before the changeset count, so
    /// DeserializeChangesets must read that list first.
    /// </summary>
    static void SerializeChangesets(
        PlasticBinaryWriter writer,
        List<BranchExplorerData.Changeset> changesets,
        Dictionary<SEID, short> seidIndex)
    {
      List<string> seidDatas = null;

      if (seidIndex == null)
      {
        // Collects distinct, non-empty owner data strings; for three changesets whose owners have
        // data x, y, x this yields two strings, and each changeset later writes the position of
        // its own string.
        seidDatas = GetSeidDatas(changesets);
        SerializeSeidsData(writer, seidDatas);
      }

      writer.WriteInt32(changesets.Count);

      foreach (BranchExplorerData.Changeset changeset in changesets)
      {
        writer.WriteInt64(changeset.CsetId);
        writer.WriteInt64(changeset.ObjectId);
        writer.WriteString(changeset.ReplicationSourceRepServer);
        writer.WriteString(changeset.ReplicationSourceRepName);
        writer.WriteInt64(changeset.GuidHigh);
        writer.WriteInt64(changeset.GuidLow);
        writer.WriteInt64(changeset.TimeStamp.Ticks);
        writer.WriteInt64(changeset.BrId);
        writer.WriteInt64(changeset.ParentCsetId);

        if (seidIndex != null)
          SerializeSeids.SerializeSeidIndex(
            changeset.Owner, seidIndex, writer);
        else
          writer.WriteInt32(changeset.Owner == null ?
            -1 : seidDatas.IndexOf(changeset.Owner.Data));
      }
    }

    static List<BranchExplorerData.Changeset> DeserializeChangesets(
      PlasticBinaryReader reader, SEID[] seidIndex)
    {
      List<string> seidDatas = null;

      if (seidIndex == null)
      {
        // Only present in version 0, where it precedes the changeset count written by
        // SerializeChangesets.
        seidDatas = DeserializeSeidsData(reader);
      }

      int changesetCount = reader.ReadInt32();

      var changesets = 
        new List<BranchExplorerData.Changeset>();

      for (int i = 0; i < changesetCount; i++)
      {
        var changeset = new BranchExplorerData.Changeset();
        changeset.CsetId = reader.ReadInt64();
        changeset.ObjectId = reader.ReadInt64();
        changeset.ReplicationSourceRepServer = reader.ReadString();
        changeset.ReplicationSourceRepName = reader.ReadString();
        changeset.GuidHigh = reader.ReadInt64();
        changeset.GuidLow = reader.ReadInt64();
        // Built from ticks only, with the default DateTime kind.
        changeset.TimeStamp = new DateTime(reader.ReadInt64());
        changeset.BrId = reader.ReadInt64();
        changeset.ParentCsetId = reader.ReadInt64();

        changeset.Owner = ReadChangesetOwner(
          seidIndex, seidDatas, reader);

        changesets.Add(changeset);
      }

      return changesets;
    }

    /// <summary>
    /// Picks the owner encoding by whether a SEID array was read: with one, the reference resolves
    /// through SerializeSeids; without one, an int position into the version 0 string list is read.
    /// </summary>
    static SEID ReadChangesetOwner(
        SEID[] seidIndex, 
        List<string> seidDatas, 
        PlasticBinaryReader reader)
    {
      if (seidIndex != null)
        return SerializeSeids.DeserializeSeidFromIndex(seidIndex, reader);

      int sibDataIndex = reader.ReadInt32();

      // -1 marks a changeset written with no owner, or with one whose data was not in the list.
      if (sibDataIndex == -1)
        return null;

      // Only the data string travels in version 0, so the owner is rebuilt from that string.
      return new SEID(seidDatas[sibDataIndex], false);
    }

    /// <summary>
    /// Merge links carry no owner, so their layout is the same in every version: a count, then
    /// three GUID halves pairs and a name per link.
    /// </summary>
    static void SerializeMergeLinks(
      PlasticBinaryWriter writer,
      List<BranchExplorerData.MergeLink> mergeLinks)
    {
      writer.WriteInt32(mergeLinks.Count);

      foreach (BranchExplorerData.MergeLink mergeLink in mergeLinks)
      {
        writer.WriteInt64(mergeLink.GuidHigh);
        writer.WriteInt64(mergeLink.GuidLow);
        writer.WriteInt64(mergeLink.SourceGuidHigh);
        writer.WriteInt64(mergeLink.SourceGuidLow);
        writer.WriteInt64(mergeLink.DestinationGuidHigh);
        writer.WriteInt64(mergeLink.DestinationGuidLow);
        writer.WriteString(mergeLink.Name);
      }
    }

    static List<BranchExplorerData.MergeLink> DeserializeMergeLinks(
        PlasticBinaryReader reader)
    {
      int mergeLinksCount = reader.ReadInt32();

      var mergeLinks = 
        new List<BranchExplorerData.MergeLink>();

      for (int i = 0; i < mergeLinksCount; i++)
      {
        var mergeLink = new BranchExplorerData.MergeLink();
        mergeLink.GuidHigh = reader.ReadInt64();
        mergeLink.GuidLow = reader.ReadInt64();
        mergeLink.SourceGuidHigh = reader.ReadInt64();
        mergeLink.SourceGuidLow = reader.ReadInt64();
        mergeLink.DestinationGuidHigh = reader.ReadInt64();
        mergeLink.DestinationGuidLow = reader.ReadInt64();
        mergeLink.Name = reader.ReadString();

        mergeLinks.Add(mergeLink);
      }

      return mergeLinks;
    }

    /// <summary>
    /// Same pattern as branches: fixed fields, then an owner reference only when a SEID index is in
    /// use.
    /// </summary>
    static void SerializeLabels(
      PlasticBinaryWriter writer,
      List<BranchExplorerData.Label> labels,
      Dictionary<SEID, short> seidIndex)
    {
      writer.WriteInt32(labels.Count);

      foreach (BranchExplorerData.Label label in labels)
      {
        writer.WriteInt64(label.LabelId);
        writer.WriteString(label.Name);
        writer.WriteInt64(label.BrId);
        writer.WriteInt64(label.GuidHigh);
        writer.WriteInt64(label.GuidLow);
        writer.WriteInt64(label.CsetId);

        if (seidIndex != null)
          SerializeSeids.SerializeSeidIndex(
            label.Owner, seidIndex, writer);
      }
    }

    static List<BranchExplorerData.Label> DeserializeLabels(
        PlasticBinaryReader reader, 
        SEID[] seidIndex)
    {
      int labelsCount = reader.ReadInt32();

      var labels = new List<BranchExplorerData.Label>( 
        );

      for (int i = 0; i < labelsCount; i++)
      {
        var label = new BranchExplorerData.Label();
        label.LabelId = reader.ReadInt64();
        label.Name = reader.ReadString();
        label.BrId = reader.ReadInt64();
        label.GuidHigh = reader.ReadInt64();
        label.GuidLow = reader.ReadInt64();
        label.CsetId = reader.ReadInt64();

        if (seidIndex != null)
          label.Owner = SerializeSeids.DeserializeSeidFromIndex(
            seidIndex, reader);

        labels.Add(label);
      }

      return labels;
    }

    /// <summary>
    /// Count-prefixed list of strings, read back by DeserializeSeidsData in the same order.
    /// </summary>
    static void SerializeSeidsData(
      PlasticBinaryWriter writer, List<string> seidDatas)
    {
      writer.WriteInt32(seidDatas.Count);

      foreach (string seidData in seidDatas)
      {
        writer.WriteString(seidData);
      }
    }

    static List<string> DeserializeSeidsData(
      PlasticBinaryReader reader)
    {
      int changesetSeidDatasCount = reader.ReadInt32();

      var seidDatas = 
        new List<string>();

      for (int i = 0; i < changesetSeidDatasCount; i++)
      {
        seidDatas.Add(reader.ReadString());
      }
      return seidDatas;
    }

    /// <summary>
    /// Visits branches, changesets and labels in that order and hands each owner to
    /// SerializeSeids.IndexSeid, which fills seidIndex; how repeats and null owners are treated is
    /// decided there.
    /// </summary>
    static void IndexSeids(
      List<BranchExplorerData.Branch> branches,
      List<BranchExplorerData.Changeset> changesets,
      List<BranchExplorerData.Label> labels,
      Dictionary<SEID, short> seidIndex)
    {
      foreach (BranchExplorerData.Branch branch in branches)
      {
        SerializeSeids.IndexSeid(branch.Owner, seidIndex);
      }

      foreach (BranchExplorerData.Changeset changeset in changesets)
      {
        SerializeSeids.IndexSeid(changeset.Owner, seidIndex);
      }

      foreach (BranchExplorerData.Label label in labels)
      {
        SerializeSeids.IndexSeid(label.Owner, seidIndex);
      }
    }

    /// <summary>
    /// The dictionary serves only as a set to drop repeated strings; owners that are null or have
    /// empty Data are skipped.
    /// </summary>
    static List<string> GetSeidDatas (
      List<BranchExplorerData.Changeset> changesets)
    {
      var seidDatasHash = new Dictionary<string,object>();

      foreach (BranchExplorerData.Changeset changeset in changesets)
      {
        if (changeset.Owner == null ||
            String.IsNullOrEmpty(changeset.Owner.Data) ||
            seidDatasHash.ContainsKey(changeset.Owner.Data))
          continue;

        seidDatasHash.Add(changeset.Owner.Data, null);
      }

      // The same list is both written to the stream and used for the IndexOf lookups, so each
      // position written matches the order the strings were sent in.
      return new List<string>(seidDatasHash.Keys);
    }
  }
}
