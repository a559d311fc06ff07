/*
 * Immutable value key made of a repository id, a project Guid and a status byte; two keys are
 * equal only when all three fields match, and the hash mixes all three, so it can serve as a
 * dictionary or set key.
 */
using Codice.CM.Common;

namespace Codice.CM.Server.Usage
{
    internal struct RepositoryUsageStatusKey : System.IEquatable<RepositoryUsageStatusKey>
    {
        internal readonly RepId RepId;
        internal readonly System.Guid ProjectId;
        internal readonly byte Status;

        internal RepositoryUsageStatusKey(RepId repId, System.Guid projectId, byte status)
        {
            RepId = repId;
            ProjectId = projectId;
            Status = status;
        }

        public override bool Equals(object obj)
        {
            // A boxed comparison only succeeds for another key of this type; null or any other
            // type gives false.
            return obj is RepositoryUsageStatusKey repUsage && Equals(repUsage);
        }

        public override int GetHashCode()
        {
            return System.HashCode.Combine(RepId, ProjectId, Status);
        }

        public bool Equals(RepositoryUsageStatusKey other)
        {
            return RepId.Equals(other.RepId) && Status == other.Status && ProjectId.Equals(other.ProjectId);
        }
    }
}
