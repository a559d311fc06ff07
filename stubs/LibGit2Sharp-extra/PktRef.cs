// Stands in for the PktRef type of the LibGit2Sharp build the code was written against, which the
// served LibGit2Sharp package does not have: a reference as advertised in the git protocol.
namespace LibGit2Sharp
{
    public class PktRef
    {
        public ObjectId Id;
        public string Name;

        public PktRef(ObjectId id, string name)
        {
            Id = id;
            Name = name;
        }
    }
}
