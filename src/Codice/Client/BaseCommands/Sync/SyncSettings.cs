/*
 * Holds the options for one sync run and decides whether stored settings describe the same target.
 * SameSettings compares Type and repository name, then either the two branch folders for
 * "p4multibranch" or RootPath otherwise. ReuseStoredSettings copies only the repository, root
 * path, folders and last-synced markers from stored settings.
 */
using System;
using Codice.Client.BaseCommands.Sync;

namespace Codice.Client.BaseCommands.Sync
{
    public class SyncSettings
    {
        public Repository Repository { get { return mRepository; } }
        /// <summary>
        /// Empty when no repository is set, as after the parameterless constructor.
        /// </summary>
        public string Url { get { if(mRepository != null) return mRepository.Url; else return string.Empty; } }

        public bool TryCreateRepoIfEmpty { get; set; }
        public string CreateEmptyRepoOwner { get; set; }

        public string RootPath = string.Empty;
        public Guid LastSyncedCset = Guid.Empty;
        public int LastForeignCset = -1;
        /// <summary>
        /// Read from localization once for each instance, when it is constructed.
        /// </summary>
        public string AutoLinkedCommentFormat = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.BisyncAutoLinkedCommentFormat);
        public string User = string.Empty;
        public string Password = string.Empty;
        /// <summary>
        /// Two line breaks of the running platform.
        /// </summary>
        public string CommentSeparator = Environment.NewLine + Environment.NewLine;
        public int LastRevisionToPull = -1;
        public int FirstRevisionToPull = -1;
        public SyncCommit.PlasticOwnerType OwnerType = SyncCommit.PlasticOwnerType.Committer;

        public string Type;
        public bool bUseGitLfs = true;
        public bool bDontCheckMultiHead;
        public bool bBypassMetadataToComment;
        public bool bContinueOnP4Error;
        public bool bIsCaseInsensitive;
        public bool bIncludeTrace;
        public string SkipGitPathsFile;
        public string SkipP4PathsFile;
        public string SkipP4BranchesFile;
        public string SkipPlasticBranchesFile;
        public string ExcludedFoldersFile;
        public string GitMainBranchName = string.Empty;
        public string P4MainBranchFolder = string.Empty;
        public string P4BranchesFolder = string.Empty;
        public string CustomTmpWkPath;
        public int P4Threads = -1;
        public bool bDontRemoveWorkspace;
        public int GitPushChunkSize;

        public DiffOptions DiffOptions = new DiffOptions();


        /// <summary>
        /// Leaves Repository null until SetRepositoryFromString or ReuseStoredSettings assigns it.
        /// </summary>
        public SyncSettings() { }

        public SyncSettings(string repository)
        {
            mRepository = new Repository(repository);
        }

        public bool SameSettings(SyncSettings settings)
        {
            if (Type != settings.Type)
                return false;

            if (!Repository.Equals(settings.Repository))
                return false;

            // Case sensitivity follows the argument's bIsCaseInsensitive, not this instance's.
            var localStComparison = settings.bIsCaseInsensitive
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            // In this case RootPath is not compared; the two folders decide instead.
            if (Type == "p4multibranch")
                return P4MainBranchFolder.Equals(settings.P4MainBranchFolder, localStComparison)
                    && P4BranchesFolder.Equals(settings.P4BranchesFolder, localStComparison);

            return RootPath.Equals(settings.RootPath, localStComparison);
        }

        /// <summary>
        /// All other options, such as credentials, skip files and DiffOptions, keep this instance's
        /// values.
        /// </summary>
        public void ReuseStoredSettings(SyncSettings settings)
        {
            mRepository = settings.Repository;
            RootPath = settings.RootPath;
            LastSyncedCset = settings.LastSyncedCset;
            LastForeignCset = settings.LastForeignCset;
            P4MainBranchFolder = settings.P4MainBranchFolder;
            P4BranchesFolder = settings.P4BranchesFolder;
        }

        public void SetRepositoryFromString(string repositoryUrl)
        {
            mRepository = new Repository(repositoryUrl);
        }

        Repository mRepository;
    }

    /// <summary>
    /// Default values: 0.2 per unit for text, 0.1 for binary and 0.4 for directories, plus 512000
    /// bytes, which is 500 KiB.
    /// </summary>
    public class DiffOptions
    {
        public double TxtMatchingAllowedChangesPerUnit = 0.2;
        public double BinMatchingAllowedChangesPerUnit = 0.1;
        public double DirMatchingAllowedChangesPerUnit = 0.4;
        public long TxtMatchingMaxAllowedSizeInBytes = 512000;
    }
}
