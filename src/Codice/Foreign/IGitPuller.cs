/*
 * Reads from a Git source: commits for a main branch name, a blob written to an output file with a
 * long result, a tree for a revision, and an LFS config URL update. Dispose is a plain member, not
 * IDisposable, so callers must call it explicitly.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Foreign
{
    public interface IGitPuller
    {
        List<GitCommit> GetRevisions(string gitMainBranchName);
        long GetFile(string blob, string outputFile);
        TreeForeignNode GetForeignTree(string rev);
        void UpdateGitLfsConfigUrl(string url);
        void Dispose();
    }
}
