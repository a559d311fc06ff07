// Stands in for the PktCommand type of the LibGit2Sharp build the code was written against, which
// the served LibGit2Sharp package does not have: one reference update sent by a git push.
namespace LibGit2Sharp
{
    public class PktCommand
    {
        public ObjectId Old;
        public ObjectId New;
        public string Refname;
    }
}
