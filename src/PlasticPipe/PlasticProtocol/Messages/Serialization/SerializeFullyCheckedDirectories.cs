/*
 * Encodes a list of fully checked directories compactly: each distinct mount point is written once
 * in a table, and each directory refers to its mount by a short index followed by its item id. An
 * Int16 header tells a null list (-1) from an empty list (0) from a table of that many mounts.
 * Table entries store their parent's index, so parents must precede their children for both the
 * writer's lookup and the reader's rebuild to succeed.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class SerializeFullyCheckedDirectories
    {
        public static void Serialize(List<FullyCheckedDirectory> fullyCheckedDirectories, PlasticBinaryWriter writer)
        {
            if (fullyCheckedDirectories == null)
            {
                writer.WriteInt16(NOTHING);
                return;
            }

            if (fullyCheckedDirectories.Count == 0)
            {
                writer.WriteInt16(NO_MOUNTS);
                return;
            }

            Dictionary<MountPointId, short> mountIndex = SerializeMountIndex(fullyCheckedDirectories, writer);
            SerializeDirectories(fullyCheckedDirectories, mountIndex, writer);
        }

        public static List<FullyCheckedDirectory> Deserialize(PlasticBinaryReader reader)
        {
            short mountsCount = reader.ReadInt16();
            if (mountsCount == NOTHING)
                return null;
            if (mountsCount == NO_MOUNTS)
                return new List<FullyCheckedDirectory>(NO_MOUNTS);

            MountPointId[] mounts = DeserializeMountsIndex(mountsCount, reader);
            return DeserializeDirectories(reader, mounts);
        }

        /// <summary>
        /// Writes each mount as its parent index, -1 for a root, and its GUID, assigning indices in
        /// the order GetSorted returns. Example: root A and xlink B under A write count 2, then
        /// (-1, A) and (0, B); a directory in B with item 42 is later written as (1, 42).
        /// </summary>
        static Dictionary<MountPointId, short> SerializeMountIndex(List<FullyCheckedDirectory> fullyCheckedDirectories, PlasticBinaryWriter writer)
        {
            List<MountPointId> sortedMounts = GetRelatedMountIdsToFullyCheckedDirectories.GetSorted(fullyCheckedDirectories);

            writer.WriteInt16((short)sortedMounts.Count);

            var mountIndex = new Dictionary<MountPointId, short>(sortedMounts.Count);
            for (short i = 0; i < sortedMounts.Count; i++)
            {
                MountPointId mount = sortedMounts[i];

                mountIndex[mount] = i;

                // mountIndex[mount.Parent] only succeeds if the parent came earlier in the sorted
                // list.
                writer.WriteInt16(mount.IsRoot ? (short)-1 : mountIndex[mount.Parent]);
                SerializedObjectManager.SerializeGUID(mount.Id, writer);
            }

            return mountIndex;
        }

        static MountPointId[] DeserializeMountsIndex(short mountsCount, PlasticBinaryReader reader)
        {
            MountPointId[] mounts = new MountPointId[mountsCount];
            for (int i = 0; i < mountsCount; i++)
            {
                short parentMountIndex = reader.ReadInt16();
                System.Guid id = SerializedObjectManager.DeserializeGUID(reader);

                // mounts[parentMountIndex] relies on the same parent-first order, so the parent is
                // already built.
                mounts[i] = parentMountIndex == -1
                    ? MountPointId.BuildRootFromSerialization(id)
                    : MountPointId.BuildForXlink(id, mounts[parentMountIndex]);
            }

            return mounts;
        }

        static void SerializeDirectories(List<FullyCheckedDirectory> fullyCheckedDirectories, Dictionary<MountPointId, short> mountIndex, PlasticBinaryWriter writer)
        {
            writer.WriteInt32(fullyCheckedDirectories.Count);
            foreach (var directory in fullyCheckedDirectories)
            {
                writer.WriteInt16(mountIndex[directory.MountId]);
                writer.WriteInt64(directory.ItemId);
            }
        }

        static List<FullyCheckedDirectory> DeserializeDirectories(PlasticBinaryReader reader, MountPointId[] mountIndex)
        {
            int directoriesCount = reader.ReadInt32();
            List<FullyCheckedDirectory> fullyCheckedDirectories = new List<FullyCheckedDirectory>();
            for (int i = 0; i < directoriesCount; i++)
            {
                // C# evaluates arguments left to right, so the Int16 mount index is read before
                // the Int64 item id, matching the write order.
                fullyCheckedDirectories.Add(new FullyCheckedDirectory(mountIndex[reader.ReadInt16()], reader.ReadInt64()));
            }

            return fullyCheckedDirectories;
        }

        const short NOTHING = -1;
        const short NO_MOUNTS = 0;
    }
}
