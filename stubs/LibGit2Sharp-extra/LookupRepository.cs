// Stands in for the LookupRepository delegate of the LibGit2Sharp build the code was written
// against, which the served LibGit2Sharp package does not have: gives the git protocol server the
// repository a request names.
namespace LibGit2Sharp
{
    public delegate IRepositoryProxy LookupRepository(string path, GitServerMode mode, string host);
}
