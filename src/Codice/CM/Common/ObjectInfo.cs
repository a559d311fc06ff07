using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class ObjectInfo
    {
        /// <summary>
        /// The id a serialized object header carries when the object itself is null.
        /// </summary>
        public const long UnknownId = -5;

        public long FIdOwner;
        public SEID Owner;

        public override bool Equals(object obj)
        {
            if (!(obj is ObjectInfo))
                return false;

            if (Owner == null)
                return ((ObjectInfo)obj).Owner == null;

            // Only Owner is compared. FIdOwner plays no part in equality.
            return Owner.Equals(((ObjectInfo)obj).Owner);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
