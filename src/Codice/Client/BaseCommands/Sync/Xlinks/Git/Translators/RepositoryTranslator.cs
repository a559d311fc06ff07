using System;

using Codice.Client.BaseCommands.Sync.Settings.Git;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.CM.Common;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators
{
    /// <summary>
    /// Translates between the changesets of the Plastic repository of a mapping and the git
    /// commits they were synced with, through the git sync storage of that repository.
    /// </summary>
    public class RepositoryTranslator : IRepositoryTranslator
    {
        public interface IPlasticOperationsBuilder
        {
            IPlasticOperationsForRepo Build(RepositorySpec repSpec, out RepositoryInfo repInfo);
        }

        public interface IPlasticOperationsForRepo
        {
            ChangesetInfo GetChangesetFromCsetId(long csetId);
            ChangesetInfo GetChangesetFromGuid(Guid csetGuid);
        }

        public GitRepositoryMapping Mapping { get { return mMapping; } }

        public RepositoryTranslator(
            GitRepositoryMapping mapping,
            IPlasticOperationsBuilder plasticOperationsBuilder)
        {
            mMapping = mapping;
            mPlasticOperationsBuilder = plasticOperationsBuilder;
        }

        /// <summary>
        /// Null when the repository, the changeset or its commit cannot be found. rootRepName and
        /// rootCset name the xlink owner in the log.
        /// </summary>
        public string GetChangesetCommit(Guid csetGuid, string rootRepName, long rootCset)
        {
            if (!TryInitialize())
                return null;

            ChangesetInfo cset = mPlasticOperations.GetChangesetFromGuid(csetGuid);

            if (cset == null)
            {
                mLog.WarnFormat(
                    "The xlink of cs:{0}@{1} points to a changeset {2} not found in {3}",
                    rootCset, rootRepName, csetGuid, mMapping.PlasticRepository);
                return null;
            }

            string commit = mChangesetStorage.GetForeignRevision(cset.ChangesetId);

            if (commit == ForeignRevision.NO_REVISION)
                return null;

            return commit;
        }

        /// <summary>
        /// Guid.Empty when the commit was not synced or the repository cannot be found.
        /// </summary>
        public Guid GetCommitChangeset(string commit)
        {
            if (!TryInitialize())
                return Guid.Empty;

            long csetId = mChangesetStorage.GetChangesetId(commit);

            if (csetId == -1)
                return Guid.Empty;

            ChangesetInfo cset = mPlasticOperations.GetChangesetFromCsetId(csetId);

            return cset == null ? Guid.Empty : cset.GUID;
        }

        bool TryInitialize()
        {
            if (mPlasticOperations != null)
                return true;

            RepositoryInfo repInfo;
            mPlasticOperations = mPlasticOperationsBuilder.Build(
                mMapping.PlasticRepository, out repInfo);

            if (mPlasticOperations == null)
                return false;

            mChangesetStorage = SyncStorage.GetReadonlyChangesetStorage(
                GIT_STORAGE_TYPE, null, repInfo.GUID);

            return true;
        }

        readonly GitRepositoryMapping mMapping;
        readonly IPlasticOperationsBuilder mPlasticOperationsBuilder;

        IPlasticOperationsForRepo mPlasticOperations;
        IReadonlyChangesetStorage mChangesetStorage;

        const string GIT_STORAGE_TYPE = "git";

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("GitSync");
    }
}
