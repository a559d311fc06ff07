// Stands in for the PackBuilderProgress delegate of the LibGit2Sharp build the code was written
// against, which the served LibGit2Sharp package does not have: receives the progress lines shown
// to a git client while a pack is built.
namespace LibGit2Sharp
{
    public delegate void PackBuilderProgress(string message);
}
