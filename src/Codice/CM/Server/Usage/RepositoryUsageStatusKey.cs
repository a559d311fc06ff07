/*
 * Value key for hash-based lookups, made of a repository id, a project id and a status byte. Two
 * keys are equal only when all three fields match. The hash combines the same three fields, so
 * equal keys always hash alike.
 */
using System;

using Codice.CM.Common;

namespace Codice.CM.Server.Usage
{
    internal struct RepositoryUsageStatusKey : IEquatable<RepositoryUsageStatusKey>
    {
        internal readonly RepId RepId;
        internal readonly Guid ProjectId;
        internal readonly byte Status;

        internal RepositoryUsageStatusKey(RepId repId, Guid projectId, byte status)
        {
            RepId = repId;
            ProjectId = projectId;
            Status = status;
        }

        public override bool Equals(object obj)
        {
            // Null or any object of another type gives false. A boxed key is unboxed and compared
            // field by field.
            if (obj is RepositoryUsageStatusKey other)
                return Equals(other);

            return false;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(RepId, ProjectId, Status);
        }

        public bool Equals(RepositoryUsageStatusKey other)
        {
            return RepId.Equals(other.RepId) &&
                   Status == other.Status &&
                   ProjectId.Equals(other.ProjectId);
        }
    }
}
