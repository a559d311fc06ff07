/*
 * Carries a list of changesets with their branch names over PlasticBinaryWriter/Reader. Serialize
 * lets one SerializedObjectManager write each changeset while collecting owners into an index
 * table, adds the branch name, and writes that table last. Deserialize mirrors it, rebuilding
 * ChangesetExtendedInfo objects from the read ChangesetInfo and resolving owners only once the
 * trailing table is read.
 */
using System.Collections;
using System.Collections.Generic;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// The changesets a query returns, each with the name of its branch. Written as
    /// an Int32 count (-1 for null), each changeset with its owner as an index and
    /// its branch name, then the table of owners.
    /// </summary>
    public class ChangesetExtendedInfoArray : SerializationBase
    {
        public ChangesetExtendedInfoArray(IList data)
        {
            mData = data;
        }

        public IList Data
        {
            get { return mData; }
        }

        public override void Serialize(PlasticBinaryWriter writer)
        {
            if (mData == null)
            {
                writer.WriteInt32(NULL_LIST);
                return;
            }

            // Collects owners as the manager writes them; the whole table goes out once, after the
            // last entry.
            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(seidIndex, true, true);

            writer.WriteInt32(mData.Count);

            foreach (ChangesetExtendedInfo csetInfo in mData)
            {
                manager.SerializeChangesetInfo(csetInfo, writer);

                // A null entry still goes through the manager so the reader sees it, but it has no
                // branch name; Deserialize skips the name read for it too.
                if (csetInfo == null)
                    continue;

                writer.WriteString(csetInfo.BranchName ?? string.Empty);
            }

            // Must come after every entry, because the reader resolves owners only once all
            // entries are read.
            SerializeSeids.SerializeSeidIndexCache(seidIndex, writer);
        }

        public override void Deserialize(PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            if (count == NULL_LIST)
            {
                mData = null;
                return;
            }

            SerializedObjectManager manager = new SerializedObjectManager(
                new Dictionary<SEID, short>(), true, true);

            List<ChangesetExtendedInfo> result = new List<ChangesetExtendedInfo>(count);

            for (int i = 0; i < count; i++)
            {
                // An entry that does not come back as a ChangesetInfo is kept as null, so
                // positions match the written list.
                ChangesetInfo csetInfo = manager.DeserializeChangesetInfo(reader) as ChangesetInfo;

                if (csetInfo == null)
                {
                    result.Add(null);
                    continue;
                }

                ChangesetExtendedInfo extendedInfo = new ChangesetExtendedInfo();
                // Base fields come over from the read object and the changeset fields follow; only
                // the branch name is read from the stream.
                SerializedObjectManager.CopyRepObject(csetInfo, extendedInfo);
                extendedInfo.GUID = csetInfo.GUID;
                extendedInfo.BranchId = csetInfo.BranchId;
                extendedInfo.RootRevId = csetInfo.RootRevId;
                extendedInfo.ChangesetId = csetInfo.ChangesetId;
                extendedInfo.ParentId = csetInfo.ParentId;
                extendedInfo.bIsComplete = csetInfo.bIsComplete;
                extendedInfo.BranchName = reader.ReadString();
                result.Add(extendedInfo);
            }

            SEID[] owners = SerializeSeids.DeserializeSeidArray(reader);

            // Owners read so far are indexes into owners; this pass replaces each with its SEID.
            foreach (ChangesetExtendedInfo csetInfo in result)
            {
                if (csetInfo == null)
                    continue;

                csetInfo.Owner = SerializeSeids.ResolveSeidField(csetInfo.Owner, owners);
            }

            mData = result;
        }

        IList mData;

        const int NULL_LIST = -1;
    }
}
