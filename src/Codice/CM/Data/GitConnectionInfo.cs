/*
 * Bundles five constructor arguments into public readonly fields, so an instance cannot change
 * after creation. The token is carried as a plain string next to the repository URL, branch and
 * commit SHA, and a Guid identifies the access.
 */
using System;

namespace Codice.CM.Data
{
    public sealed class GitConnectionInfo
    {
        public GitConnectionInfo(
            string repositoryUrl,
            string token,
            string branch,
            string loadedCommitSha,
            Guid accessId
            )
        {
            RepositoryUrl = repositoryUrl;
            Token = token;
            Branch = branch;
            LoadedCommitSha = loadedCommitSha;
            AccessId = accessId;
        }

        public readonly string RepositoryUrl;
        public readonly string Token;
        public readonly string Branch;
        public readonly string LoadedCommitSha;
        public readonly Guid AccessId;
    }
}
