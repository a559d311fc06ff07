/*
 * Identifies an exclusion key by pairing an organization id with a numeric key, with value
 * equality and hashing so it can serve as a dictionary key.
 */
namespace Codice.CM.Server.Jobs
{
    internal readonly struct ExclusionKeyId : System.IEquatable<ExclusionKeyId>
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
            return (OrganizationId == other.OrganizationId)
                && (Key == other.Key);
        }

        public override bool Equals(object? obj)
        {
            if (obj is ExclusionKeyId id)
                return Equals(id);
            return false;
        }

        public override int GetHashCode()
        {
            return System.HashCode.Combine(
                OrganizationId, Key);
        }

        public override string ToString()
        {
            // Formats as key@organization, so key 42 in organization 7 prints as "42@7".
            return $"{Key}@{OrganizationId}";
        }
    }
}
