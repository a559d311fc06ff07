/*
 * Keeps a two-way mapping between local branch full names and Git reference names, with
 * SyncStorage as the persistent store. The constructor maps the main branch first.
 * InitializeMappings then restores the stored mappings of every branch and pairs each branch with
 * the incoming reference of its derived name; unmatched references are listed with a null branch.
 * GetBranchReference finds or creates the branch for a reference and saves the mapping with a
 * changeset id, where -1 marks tag branches. New names come from GitPlasticBranchNameResolver,
 * which calls back into this class to look up existing branches.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Storage;
using Codice.CM.Common;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    public class GitBranchReferenceMapper : GitPlasticBranchNameResolver.IBranchFinder
    {
        public interface IPlasticOperations
        {
            BranchInfo GetBranch(string brName);
            BranchInfo GetMainBranch();
            BranchInfo CreateBranch(string brName, long parentBranchId, long csetId);
            List<BranchInfo> GetAllBranches();
        }

        public GitBranchReferenceMapper(
            SyncStorage syncStorage,
            string mainBranchName,
            IPlasticOperations plasticOperations)
        {
            mSyncStorage = syncStorage;
            mPlasticOperations = plasticOperations;
            MapMainBranches(mainBranchName);
        }

        /// <summary>
        /// Stored mappings are loaded before BuildMappings, so GetReferenceNameFromBranch returns
        /// saved names instead of deriving new ones.
        /// </summary>
        public IList<BranchReferenceMap> InitializeMappings(
            IList<ForeignReference> references, string gitMainBranchName)
        {
            List<BranchInfo> brInfos = InitializeBranches();

            return BuildMappings(
                references, brInfos, gitMainBranchName);
        }

        public BranchInfo GetBranchReference(ForeignReference reference, long csetId)
        {
            return GetBranchReference(reference.Name, csetId);
        }

        internal BranchInfo GetBranchReference(string refName, long csetId)
        {
            BranchInfo brInfo;

            // A mapped reference returns the cached branch without touching storage.
            if (mReferenceBranchMap.TryGetValue(refName, out brInfo))
                return brInfo;

            GitPlasticBranchNameResolver.NameInfo validNameInfo =
                GitPlasticBranchNameResolver.GetValidBranchName(
                    refName, mReferenceBranchMap, this);

            brInfo = mPlasticOperations.GetBranch(validNameInfo.GetFullName());

            // Captured before creation so that only a branch made by this call is checked for the
            // tag prefix.
            bool bJustCreated = brInfo == null;

            if (brInfo == null)
                brInfo = mPlasticOperations.CreateBranch(
                    validNameInfo.ShortName,
                    validNameInfo.ParentBranchId,
                    csetId);

            // A newly created branch whose name starts with "/tag-" is saved with -1, which
            // IsTagBranch later reads as a tag.
            if (bJustCreated && IsTagBranchName(brInfo.Name))
                csetId = -1;

            MapReferenceBranch(refName, brInfo);

            // The mapping is saved on each first resolution in this instance, also for branches
            // that already existed.
            SaveForeignReferenceInBranch(
                brInfo.Id, refName, csetId);

            return brInfo;
        }

        /// <summary>
        /// Uses the same name derivation as GetBranchReference, but does not look up or create a
        /// branch.
        /// </summary>
        internal string GetBranchNameFromReference(string refName)
        {
            BranchInfo brInfo;

            if (mReferenceBranchMap.TryGetValue(refName, out brInfo))
                return brInfo.BranchName;

            GitPlasticBranchNameResolver.NameInfo validNameInfo =
                GitPlasticBranchNameResolver.GetValidBranchName(
                    refName, mReferenceBranchMap, this);

            return validNameInfo.GetFullName();
        }

        /// <summary>
        /// Returns the cached reference name if there is one, otherwise derives one. Example with
        /// gitMainBranchName "master": "/main/task-1" becomes "/master/task-1". Dropping the
        /// leading slash and turning slashes into dashes gives "master-task-1", which is then
        /// escaped and made unique, for example "master-task-1-0" if the name is taken.
        /// </summary>
        internal string GetReferenceNameFromBranch(
            BranchInfo branch, string gitMainBranchName)
        {
            string branchName;
            if (mBranchReferenceMap.TryGetValue(branch.BranchName, out branchName))
                return branchName;

            string brRefName = branch.BranchName;

            int pos = brRefName.LastIndexOf('/');

            if (pos == -1)
                throw new Exception(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.BisyncWrongBranchName));

            if (brRefName.StartsWith("/main/"))
                brRefName = "/" + gitMainBranchName
                    + "/" + brRefName.Substring(6);

            string refName = brRefName.Substring(1).Replace('/', '-');
            refName = ForeignBranchConstants.EscapeCharacters(refName);
            refName = GetNotExistingReferenceName(refName, mReferenceBranchMap);

            MapReferenceBranch(refName, branch);

            return refName;
        }

        /// <summary>
        /// Appends "-0", "-1" and so on until the name is free. If "fix" and "fix-0" both exist,
        /// "fix-1" is returned.
        /// </summary>
        static string GetNotExistingReferenceName(
            string referenceName, Dictionary<string, BranchInfo> referenceBranchMap)
        {
            if (!referenceBranchMap.ContainsKey(referenceName))
                return referenceName;

            int refNameIndex = 0;
            string refName;

            do
            {
                // concat a number suffix if reference name already exists
                refName = referenceName + "-" + refNameIndex++;
            } while (referenceBranchMap.ContainsKey(refName));

            return refName;
        }

        internal void SaveForeignReferenceInBranch(long brId, string reference, long csetId)
        {
            mSyncStorage.SaveBranchMapping(brId, reference, csetId);
        }

        internal long LoadForeignReferenceFromBranch(long brId)
        {
            TranslatedForeignReference foreignRef = mSyncStorage.GetBranchMapping(brId);

            if (foreignRef == null)
                return -1;

            return foreignRef.CsetId;
        }

        internal bool IsTagBranch(long brId)
        {
            TranslatedForeignReference foreignRef = mSyncStorage.GetBranchMapping(brId);

            if (foreignRef == null)
                return false;

            return foreignRef.CsetId == -1;
        }

        /// <summary>
        /// A tag branch is stored with -1 as well, so it also reports as not mapped here.
        /// </summary>
        public bool IsAlreadyMapped(long brId)
        {
            return (LoadForeignReferenceFromBranch(brId) != -1);
        }

        /// <summary>
        /// Returns the changeset held by the BranchInfo cached when the reference was mapped, or -1
        /// for an unmapped reference.
        /// </summary>
        internal long GetOriginalBranchHead(string refName)
        {
            BranchInfo brInfo;

            if (mReferenceBranchMap.TryGetValue(refName, out brInfo))
                return brInfo.Changeset;

            return -1;
        }

        List<BranchInfo> InitializeBranches()
        {
            List<BranchInfo> brInfos = mPlasticOperations.GetAllBranches();

            // Branches with no stored mapping stay unmapped here and get derived names later in
            // BuildMappings.
            for (int i = 0; i < brInfos.Count; i++)
            {
                TranslatedForeignReference tfr = mSyncStorage.GetBranchMapping(brInfos[i].Id);

                if (tfr == null)
                    continue;

                MapReferenceBranch(tfr.Reference, brInfos[i]);
            }

            return brInfos;
        }

        IList<BranchReferenceMap> BuildMappings(
            IList<ForeignReference> references, IList<BranchInfo> brInfos, string gitMainBranchName)
        {
            Dictionary<string, ForeignReference> referencesMap =
                new Dictionary<string, ForeignReference>();

            foreach (ForeignReference refItem in references)
                referencesMap.Add(refItem.Name, refItem);

            IList<BranchReferenceMap> result = new List<BranchReferenceMap>();

            foreach (BranchInfo brItem in brInfos)
            {
                string refName = GetReferenceNameFromBranch(brItem, gitMainBranchName);

                // A matched reference is removed from the map, so the loop below only adds
                // references that have no branch.
                if (!referencesMap.TryGetValue(refName, out ForeignReference refItem))
                    refItem = null;
                else
                    referencesMap.Remove(refName);

                result.Add(new BranchReferenceMap(brItem, refItem));
            }

            foreach (ForeignReference refItem in referencesMap.Values)
                result.Add(new BranchReferenceMap(null, refItem));

            return result;
        }

        void MapMainBranches(string mainBranchName)
        {
            BranchInfo mainBranchInfo = mPlasticOperations.GetMainBranch();

            MapReferenceBranch(mainBranchName, mainBranchInfo);
        }

        /// <summary>
        /// The first reference mapped for a branch name wins and later calls for that branch are
        /// ignored, which keeps both dictionaries in step.
        /// </summary>
        void MapReferenceBranch(string reference, BranchInfo branch)
        {
            if (mBranchReferenceMap.ContainsKey(branch.BranchName))
                return;

            mBranchReferenceMap.Add(branch.BranchName, reference);
            mReferenceBranchMap.Add(reference, branch);
        }

        static bool IsTagBranchName(string brName)
        {
            return brName.StartsWith("/tag-");
        }

        /// <summary>
        /// Lets the resolver check whether a branch with a given full name exists.
        /// </summary>
        BranchInfo GitPlasticBranchNameResolver.IBranchFinder.GetBranchInfo(string brFullName)
        {
            return mPlasticOperations.GetBranch(brFullName);
        }

        readonly SyncStorage mSyncStorage;
        readonly IPlasticOperations mPlasticOperations;

        /// <summary>
        /// Maps branch full names to reference names; mReferenceBranchMap holds the reverse
        /// direction.
        /// </summary>
        readonly Dictionary<string, string> mBranchReferenceMap = new Dictionary<string, string>();
        readonly Dictionary<string, BranchInfo> mReferenceBranchMap =
            new Dictionary<string, BranchInfo>();
    }

    /// <summary>
    /// Pairs a branch with a Git reference. Branch is null for a reference that matched no branch,
    /// and Reference is null for a branch that matched no reference.
    /// </summary>
    public class BranchReferenceMap
    {
        internal BranchReferenceMap(BranchInfo brInfo, ForeignReference reference)
        {
            Branch = brInfo;
            Reference = reference;
        }

        internal BranchInfo Branch;
        internal ForeignReference Reference;
    }
}
