using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync.Settings.Git
{
    /// <summary>
    /// Pairs a Plastic repository with the git repository it is synced with, and says how the
    /// xlinks that point to it are created: writable, with a relative server, and whether an xlink
    /// whose target cannot be resolved is skipped instead of failing.
    /// </summary>
    public class GitRepositoryMapping
    {
        public RepositorySpec PlasticRepository;
        public Repository GitRepository;

        public bool bIsWritable;
        public bool bIsRelativeServer;
        public bool bSkipUnresolvedXlinks;
    }
}
