/*
 * Conditions over replication source rows, each testing one field of the row against a value, set
 * or predicate fixed at construction. The id is tested against a set or an int predicate, the GUID
 * byte by byte, and the repository and server names together by exact string equality. Either name
 * can also be tested alone through a string predicate. FindByReplicationSourceRepositoryName is
 * the one FindByReplicationLogSourceRepository uses to turn a repository name predicate into
 * source ids.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReplicationSourceIds : IFindCondition<ReplicationSourceRow>
    {
        internal FindByReplicationSourceIds(List<int> replicationSourceIds)
        {
            // Copies the list into a HashSet so each Matches is a hash lookup; duplicate ids
            // collapse.
            mTargetReplicationSourceIds = new HashSet<int>(replicationSourceIds);
        }

        bool IFindCondition<ReplicationSourceRow>.Matches(
            ref ReplicationSourceRow current)
        {
            return mTargetReplicationSourceIds.Contains(current.Id);
        }

        private HashSet<int> mTargetReplicationSourceIds;
    }

    internal class FindByReplicationSourceId : IFindCondition<ReplicationSourceRow>
    {
        public FindByReplicationSourceId(Func<int, bool> idContidion)
        {
            mIdContidion = idContidion;
        }

        bool IFindCondition<ReplicationSourceRow>.Matches(
            ref ReplicationSourceRow current)
        {
            return mIdContidion(current.Id);
        }
        private Func<int, bool> mIdContidion;
    }

    internal class FindByReplicationSourceGuid : IFindCondition<ReplicationSourceRow>
    {
        internal FindByReplicationSourceGuid(Guid guid)
        {
            // Kept in ToByteArray form so that Matches can compare it with the row's raw Guid
            // bytes one index at a time.
            mTargetGuid = guid.ToByteArray();
        }

        bool IFindCondition<ReplicationSourceRow>.Matches(
            ref ReplicationSourceRow current)
        {
            // Returns false at the first differing byte; all 16 bytes must be equal for a match.
            for (int i = 0; i < 16; i++)
            {
                if (current.Guid[i] != mTargetGuid[i])
                    return false;
            }

            return true;
        }

        private byte[] mTargetGuid;
    }

    internal class FindByReplicationSourceRepositoryAndServer : IFindCondition<ReplicationSourceRow>
    {
        internal FindByReplicationSourceRepositoryAndServer(
            string server, string repository)
        {
            mTargetRepository = repository;
            mTargetServer = server;
        }

        bool IFindCondition<ReplicationSourceRow>.Matches(
            ref ReplicationSourceRow current)
        {
            // Both names must match exactly under case-sensitive ordinal ==. A row from the same
            // repository on another server does not match.
            return current.Repository == mTargetRepository &&
                current.Server == mTargetServer;
        }

        private string mTargetRepository;
        private string mTargetServer;
    }

    internal class FindByReplicationSourceRepositoryName : IFindCondition<ReplicationSourceRow>
    {
        internal FindByReplicationSourceRepositoryName(
            Func<string, bool> repositoryNameCondition)
        {
            mRepositoryNameCondition = repositoryNameCondition;
        }

        bool IFindCondition<ReplicationSourceRow>.Matches(
            ref ReplicationSourceRow current)
        {
            // The predicate sees only the Repository field, so the server is ignored: the same
            // repository name on two servers gives two matching rows.
            return mRepositoryNameCondition(current.Repository);
        }

        private Func<string, bool> mRepositoryNameCondition;
    }

    internal class FindByReplicationSourceServer : IFindCondition<ReplicationSourceRow>
    {
        internal FindByReplicationSourceServer(
            Func<string, bool> serverCondition)
        {
            mServerCondition = serverCondition;
        }

        bool IFindCondition<ReplicationSourceRow>.Matches(
            ref ReplicationSourceRow current)
        {
            // Works like the repository-name filter but passes the Server field to the predicate.
            return mServerCondition(current.Server);
        }

        private Func<string, bool> mServerCondition;
    }

    internal class FindByReplicationSourceIdCondition : IFindCondition<ReplicationSourceRow>
    {
        internal FindByReplicationSourceIdCondition(
            Func<int, bool> idCondition)
        {
            mIdCondition = idCondition;
        }

        bool IFindCondition<ReplicationSourceRow>.Matches(
            ref ReplicationSourceRow current)
        {
            // Built by ReplicationSourceFindConditionBuilder from a SourceId predicate; the row's
            // Id is the only field read.
            return mIdCondition(current.Id);
        }

        private Func<int, bool> mIdCondition;
    }

    internal class FindByReplicationSourceRepositoryCondition : IFindCondition<ReplicationSourceRow>
    {
        internal FindByReplicationSourceRepositoryCondition(
            Func<string, bool> repoCondition)
        {
            mRepoCondition = repoCondition;
        }

        bool IFindCondition<ReplicationSourceRow>.Matches(
            ref ReplicationSourceRow current)
        {
            // Used for SourceRepository predicates and gives the same result as
            // FindByReplicationSourceRepositoryName on the Repository field.
            return mRepoCondition(current.Repository);
        }

        private Func<string, bool> mRepoCondition;
    }
}
