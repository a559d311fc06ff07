/*
 * Value-type key made of a repository id and a project GUID, with equality and hashing over both
 * fields so it can serve as a dictionary or set key.
 */
using System;
using Codice.CM.Common;

namespace Codice.CM.Server.Usage
{
    internal struct RepositoryUsageKey : IEquatable<RepositoryUsageKey>
    {
        internal readonly RepId RepId;
        internal readonly Guid ProjectId;

        internal RepositoryUsageKey(RepId repId, Guid projectId)
        {
            RepId = repId;
            ProjectId = projectId;
        }

        public override bool Equals(object obj)
        {
            // Null or a boxed value of another type compares unequal.
            if(obj is RepositoryUsageKey)
            {
                RepositoryUsageKey usageKey = (RepositoryUsageKey)obj;
                return Equals(usageKey);
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Both fields feed the hash, so keys that are equal under Equals always hash alike.
            return HashCode.Combine(RepId, ProjectId);
        }

        // implicit implementation of the IEquatable interface
        public bool Equals(RepositoryUsageKey other)
        {
            return RepId.Equals(other.RepId) && ProjectId.Equals(other.ProjectId);
        }
    }
}
