using System;

namespace Codice.CM.Server.Jobs
{
    // The composite key of a scheduler exclusion: the organization id
    // and the exclusion value. Two keys are equal only when both parts match.
    internal readonly struct ExclusionKeyId : IEquatable<ExclusionKeyId>
    {
        internal readonly uint OrganizationId;
        internal readonly long Key;

        internal ExclusionKeyId(uint orgId, long key)
        {
            OrganizationId = orgId;
            Key = key;
        }

        public bool Equals(ExclusionKeyId other)
        {
            return OrganizationId == other.OrganizationId && Key == other.Key;
        }

        public override bool Equals(object obj)
        {
            return obj is ExclusionKeyId && Equals((ExclusionKeyId)obj);
        }

        public override int GetHashCode()
        {
            // Hashes both fields so that equal keys always share a hash, as the dictionary in
            // ExclusionTable needs.
            return HashCode.Combine(OrganizationId, Key);
        }

        public override string ToString()
        {
            // Key 42 in organization 7 prints as "42@7".
            return string.Format("{0}@{1}", Key, OrganizationId);
        }
    }
}
