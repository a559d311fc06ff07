/*
 * Lists repositories, fetches one by name, gives a repository's hash algorithm, and checks a
 * user's access by name, reporting the outcome as RepositoryAccessResult.
 */
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.GitRepo
{
    public interface IGitRepoRepositories
    {
        RepositoryInfo[] GetRepositoryList();
        RepositoryInfo GetRepositoryInfo(string name);
        HashAlgorithmType GetRepositoryHashAlgorithm(RepId repId);
        RepositoryAccessResult CheckRepositoryAccess(string name, SEID user);
    }

    /// <summary>
    /// Int values are explicit, Ok 0, NotFound 1, Unauthorized 2, so reordering members leaves them
    /// unchanged.
    /// </summary>
    public enum RepositoryAccessResult : int
    {
        Ok = 0,
        NotFound = 1,
        Unauthorized = 2,
    }
}
