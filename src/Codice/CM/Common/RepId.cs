using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Identifies a repository inside a server: the repository id and, for repositories
    /// that belong to an old module, the module id (zero when there is none).
    /// Serialized as two UInt32s and printed as "id" or "id_moduleid".
    /// </summary>
    [Serializable]
    public struct RepId : IEquatable<RepId>
    {
        public static readonly RepId Invalid = new RepId(uint.MaxValue);

        public RepId(uint id)
            : this(id, 0)
        {
        }

        public RepId(uint id, uint deprecatedModuleId)
        {
            mId = id;
            mDeprecatedModuleId = deprecatedModuleId;
        }

        public RepId(ulong id)
            : this(checked((uint)id))
        {
        }

        public RepId(ulong id, ulong deprecatedModuleId)
            : this(checked((uint)id), checked((uint)deprecatedModuleId))
        {
        }

        public uint Id
        {
            get { return mId; }
            set { mId = value; }
        }

        public uint DeprecatedModuleId
        {
            get { return mDeprecatedModuleId; }
            set { mDeprecatedModuleId = value; }
        }

        public bool Equals(RepId other)
        {
            return mId == other.mId
                && mDeprecatedModuleId == other.mDeprecatedModuleId;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is RepId))
                return false;

            return Equals((RepId)obj);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(mId, mDeprecatedModuleId);
        }

        public override string ToString()
        {
            if (mDeprecatedModuleId == 0)
                return mId.ToString();

            return string.Format("{0}_{1}", mId, mDeprecatedModuleId);
        }

        uint mId;
        uint mDeprecatedModuleId;
    }
}
