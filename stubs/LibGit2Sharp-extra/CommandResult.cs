// Stands in for the CommandResult type of the LibGit2Sharp build the code was written against,
// which the served LibGit2Sharp package does not have: the outcome of one reference update of a
// git push, reported back to the client.
namespace LibGit2Sharp
{
    public class CommandResult
    {
        public bool Ok;
        public string Error;
        public string Refname;
    }
}
