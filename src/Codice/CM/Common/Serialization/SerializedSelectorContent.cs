/*
 * Packs a selector's content, meaning its changeset id and tree, into one binary block. The block
 * starts with an Int16 null marker, then holds the repository id, the changeset id, the tree and
 * finally the SEID table built while the tree was written. On reading, owners inside the tree can
 * only be resolved once that trailing table has been read, so ResolveFieldDependencies runs last.
 */
using System.Collections.Generic;

using Codice.LogWrapper;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Serialization
{
    public class SerializedSelectorContent : SerializationBase
    {
        public SelectorContent Data { get { return mData; } }

        public SerializedSelectorContent(
            SelectorContent data,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions)
        {
            mData = data;
            mbIncludeRevGuids = includeRevGuids;
            mHashInfoSerializationOptions = hashInfoSerializationOptions;
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            if (mData == null)
            {
                bw.WriteInt16(NULL_INDICATOR);
                return;
            }

            bw.WriteInt16(NOT_NULL_INDICATOR);

            // The same dictionary is given to the object manager used for the tree and is written
            // after the tree, so the table holds whatever SEIDs the tree serialization indexed.
            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();

            SerializedObjectManager serializator = new SerializedObjectManager(
                seidIndex, false, true);

            // The repository id comes from the tree root's revision info, so non-null content
            // needs a tree that has revision info.
            SerializedObjectManager.SerializeRepId(mData.Tree.RevInfo.RepId, bw);

            bw.WriteInt64(mData.ChangesetId);

            SerializedTreeNode.SerializeTreeNode(
                mData.Tree, mbIncludeRevGuids,
                mHashInfoSerializationOptions,
                serializator, bw);

            SerializeSeids.SerializeSeidIndexCache(seidIndex, bw);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // A null reader and the -1 marker both leave Data null.
            if (br == null || br.ReadInt16() == NULL_INDICATOR)
            {
                mData = null;
                return;
            }

            int t0 = System.Environment.TickCount;

            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();

            SerializedObjectManager serializator = new SerializedObjectManager(
                seidIndex, false, true);

            RepId repId = SerializedObjectManager.DeserializeRepId(br);

            mData = new SelectorContent();

            mData.ChangesetId = br.ReadInt64();

            mData.Tree = SerializedTreeNode.DeserializeTreeNode(
                mbIncludeRevGuids, mHashInfoSerializationOptions, br, serializator);

            SEID[] seids = SerializeSeids.DeserializeSeidArray(br);

            SerializedTreeNode.ResolveFieldDependencies(mData.Tree, seids, repId);

            // The elapsed time is the difference of two TickCount readings, in milliseconds.
            mLog.InfoFormat("Time selector content package {0} ms",
                System.Environment.TickCount - t0);
        }

        const short NULL_INDICATOR = -1;
        const short NOT_NULL_INDICATOR = 0;

        SelectorContent mData;

        readonly bool mbIncludeRevGuids;
        readonly SerializeHashInfo.Options mHashInfoSerializationOptions;
    }
}
