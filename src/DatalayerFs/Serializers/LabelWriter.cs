/*
 * Writes labels across two files. The names go first to the names file, and the offsets it returns
 * are stored in the rows appended to the labels file. Later changes edit live rows in place,
 * matched by Id: a new changeset, a new name offset, or an Id of -1 to delete the label.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;

using DatalayerFs.Serializers.Names;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes LabelRow rows to a labels data file; the names go to the label names file and the
    /// rows keep their offsets.
    /// </summary>
    internal static class LabelWriter
    {
        internal static void Write(
            List<MarkerInfo> labels,
            List<int> ownerIds,
            IMemoryMappedStorageFile labelsFile,
            LockedStorageFile namesFile)
        {
            // Names are written first because each row needs the offset of its name.
            List<long> nameOffsets = WriteLabelNames(labels, namesFile);
            WriteLabels(labels, nameOffsets, ownerIds, labelsFile);
        }

        internal static List<long> WriteLabelNames(List<MarkerInfo> labels, LockedStorageFile namesFile)
        {
            List<string> names = new List<string>(labels.Count);
            foreach (MarkerInfo label in labels)
                names.Add(label.Name);

            return NameWriter.Write(names, namesFile);
        }

        internal static void WriteLabels(
            List<MarkerInfo> labels,
            List<long> nameOffsets,
            List<int> ownerIds,
            IMemoryMappedStorageFile labelsFile)
        {
            // nameOffsets and ownerIds must have an entry for each label at the same index;
            // otherwise the loop throws.
            LabelRow[] rows = new LabelRow[labels.Count];

            for (int i = 0; i < labels.Count; i++)
            {
                MarkerInfo label = labels[i];

                // The id, ACL id and changeset id are cast to int to fit the 32-bit row fields.
                rows[i].Id = (int)label.Id;
                rows[i].OwnerId = ownerIds[i];
                rows[i].AclId = (int)label.FIdAcl;
                rows[i].Timestamp = label.UtcTimeStamp.Ticks;
                rows[i].NameOffset = nameOffsets[i];
                rows[i].ChangesetId = (int)label.Changeset;

                unsafe
                {
                    fixed (byte* guid = rows[i].Guid)
                        WriteGuid.ToRowField(label.GUID, guid);
                }
            }

            RowFile<LabelRow>.Append(rows, labelsFile);
        }

        internal static void UpdateLabelChangesets(IList<LabeledCset> labeledCsets, IMemoryMappedStorageFile labelsFile)
        {
            Dictionary<int, int> changesetByLabel = new Dictionary<int, int>();
            foreach (LabeledCset labeled in labeledCsets)
                changesetByLabel[(int)labeled.LabelId] = (int)labeled.ChangesetId;

            RowFile<LabelRow>.Update(
                new PredicateCondition<LabelRow>((ref LabelRow r) => changesetByLabel.ContainsKey(r.Id)),
                labelsFile,
                LabelReader.IsLive,
                (ref LabelRow r) => r.ChangesetId = changesetByLabel[r.Id]);
        }

        internal static void UpdateLabelName(
            int labelId, string newName, IMemoryMappedStorageFile labelsFile, LockedStorageFile namesFile)
        {
            // The new name is written before the row changes, so the row only ever points to a
            // name that already exists.
            long nameOffset = NameWriter.Write(newName, namesFile);

            RowFile<LabelRow>.Update(
                new PredicateCondition<LabelRow>((ref LabelRow r) => r.Id == labelId),
                labelsFile,
                LabelReader.IsLive,
                (ref LabelRow r) => r.NameOffset = nameOffset);
        }

        /// <summary>
        /// The row keeps its place, with an Id of -1.
        /// </summary>
        internal static void DeleteLabel(int labelId, IMemoryMappedStorageFile labelsFile)
        {
            // Only live rows match, so deleting a label that is already deleted changes nothing.
            RowFile<LabelRow>.Update(
                new PredicateCondition<LabelRow>((ref LabelRow r) => r.Id == labelId),
                labelsFile,
                LabelReader.IsLive,
                (ref LabelRow r) => r.Id = -1);
        }
    }
}
