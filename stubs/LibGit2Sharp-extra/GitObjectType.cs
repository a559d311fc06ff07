// Stands in for the GitObjectType enum of the LibGit2Sharp build the code was written against,
// which the served LibGit2Sharp package does not have. The values are the object type numbers of
// the git pack format.
namespace LibGit2Sharp
{
    public enum GitObjectType
    {
        Commit = 1,
        Tree = 2,
        Blob = 3,
        Tag = 4
    }
}
