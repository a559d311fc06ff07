// Stands in for the GitServerMode enum of the LibGit2Sharp build the code was written against,
// which the served LibGit2Sharp package does not have: the git service a request asks for.
namespace LibGit2Sharp
{
    public enum GitServerMode
    {
        UploadPack,
        ReceivePack
    }
}
