// Stands in for the IRepositoryProxy interface of the LibGit2Sharp build the code was written
// against, which the served LibGit2Sharp package does not have: what the git protocol server asks
// of the repository it serves.
using System.Collections.Generic;

namespace LibGit2Sharp
{
    public interface IRepositoryProxy
    {
        IEnumerable<KeyValuePair<ObjectId, string>> ListReferences();

        bool LookupCommit(ObjectId commit);

        string GetPackFile(
            IEnumerable<ObjectId> wants,
            IEnumerable<ObjectId> common,
            PackBuilderProgress progress);

        IEnumerable<CommandResult> Commands(IEnumerable<PktCommand> commands, string idxpath);
    }
}
