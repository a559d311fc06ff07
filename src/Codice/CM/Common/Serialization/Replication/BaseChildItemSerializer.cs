/*
 * Skips one serialized child entry in a replication package without building an object from it. A
 * leading status byte of flags decides which fields follow, and ReadChild reads exactly those
 * fields so the reader ends up at the start of the next entry. The protected flag helpers let
 * derived serializers read the same status byte.
 */
using System;


namespace Codice.CM.Common.Serialization.Replication
{
    public class BaseChildItemSerializer
    {
        public class ChildNameRevId
        {
            public string Name;
            public long RevId = -1;
        }

        /// <summary>
        /// The values are bit flags and can be combined; for example, a status byte of 6 means
        /// IsDirectory plus Xlinked, with FS protection present because bit 1 is clear.
        /// </summary>
        [Flags]
        protected enum ChidrenSerializeStatus : byte
        {
            None = 0,
            NoFsProtection = 1,
            IsDirectory = 2,
            Xlinked = 4
        }

        public void ReadChild(PlasticBinaryReader reader)
        {
            ChidrenSerializeStatus serStatus = (ChidrenSerializeStatus)
                reader.ReadByte();

            // FS protection is present when the NoFsProtection bit is absent, so even a status of
            // 0 makes this read a 4-byte value.
            if (HasFSProtection(serStatus))
                reader.ReadInt32();

            // An xlinked child has its own layout, read by ChildItemXlinkSerializer, and the long
            // and string below are not read for it.
            if (IsXlinked(serStatus))
            {
                ChildItemXlinkSerializer.DeserializeXlink(reader);
                return;
            }

            reader.ReadInt64();
            reader.ReadString();
        }

        protected bool IsDirectory(ChidrenSerializeStatus serStatus)
        {
            return DoCheckEnabledFlag(serStatus, ChidrenSerializeStatus.IsDirectory);
        }

        protected bool HasFSProtection(ChidrenSerializeStatus serStatus)
        {
            return !DoCheckEnabledFlag(serStatus, ChidrenSerializeStatus.NoFsProtection);
        }

        protected bool IsXlinked(ChidrenSerializeStatus serStatus)
        {
            return DoCheckEnabledFlag(serStatus, ChidrenSerializeStatus.Xlinked);
        }

        protected bool DoCheckEnabledFlag(
            ChidrenSerializeStatus serStatus, ChidrenSerializeStatus flag)
        {
            return (serStatus & flag) == flag;
        }
    }
}
