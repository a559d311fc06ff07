/*
 * Server-side guards that throw a CmException carrying a message id when an operation is not
 * allowed on a repository, and otherwise return without effect. The project-type checks all go
 * through one helper that asks the repository query factory for the repository's type. The hash
 * check instead reads the repository's configured hashing algorithm.
 */
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.Server
{
    internal static class CheckAllowedOperationOnRepository
    {
        internal static void AbortOperationIfProjectRepository(uint orgId, RepId repId)
        {
            if (!IsRepositoryOfType(orgId, repId, RepositoryType.Project))
                return;

            throw new CmException("CANNOT_USE_PROJECT_REPOS");
        }

        internal static void AbortPermissionOperationIfInsideProjectRepository(uint orgId, ObjectInfo obj)
        {
            // Objects that are not scoped to a repository are never blocked here.
            if (!(obj is ObjectInRepInfo objectInRepInfo))
                return;

            if (!IsRepositoryOfType(orgId, objectInRepInfo.RepId, RepositoryType.Project))
                return;

            throw new CmException("CANNOT_USE_PROJECT_REPOS");
        }

        internal static void AbortCheckInIfHashingAlgorithmDictatedByServerRequired(uint orgId, RepId repId)
        {
            HashAlgorithmType hashingAlgorithmType = GetRepositoryHashingAlgorithm.Get(orgId, repId);

            // Only MD5 and SHA-1 repositories let the check-in go on; any other algorithm aborts
            // it.
            if (HashAlgorithmType.Md5 == hashingAlgorithmType ||
                HashAlgorithmType.Sha1 == hashingAlgorithmType)
                return;

            throw new CmException("CLIENT_VERSION_TOO_OLD_FOR_HASH_ALGORITHM_SHELVE_CHANGES");
        }

        internal static bool IsProjectRepository(uint orgId, RepId repId)
        {
            // Same test as the abort methods, but returns the result so callers can branch instead
            // of throwing.
            return IsRepositoryOfType(orgId, repId, RepositoryType.Project);
        }

        static bool IsRepositoryOfType(uint orgId, RepId repId, RepositoryType repositoryType)
        {
            return Codice.CM.Data.RepositoryQueryFactory.Get()
                .GetRepositoryTypeByRepId(orgId, repId) == repositoryType;
        }
    }
}
