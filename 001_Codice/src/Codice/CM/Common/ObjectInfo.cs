using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class ObjectInfo
    {
        public long FIdOwner;
        public SEID Owner;

        public override bool Equals(object obj)
        {
            if (!(obj is ObjectInfo))
                return false;

            if (Owner == null)
                return true;

            // Only Owner is compared. FIdOwner plays no part in equality.
            return Owner.Equals(((ObjectInfo)obj).Owner);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
