/*
 * Converts git submodule entries into Plastic xlinks and Plastic xlinks back into submodule
 * entries. In each direction the repository mapper gives the mapping for the other side's
 * repository. A RepositoryTranslator, cached per mapping, then converts between the submodule
 * commit and the xlinked changeset GUID. Ignored URLs and repository names return null before any
 * mapping lookup.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Settings.Git;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators
{
    /// <summary>
    /// Converts git submodules to Plastic xlinks and back. The target repository of each side
    /// comes from the repository mapper; the target changeset or commit from the sync storage of
    /// that repository. Submodule URLs and xlinked repositories listed in the ignored entries are
    /// left out (null).
    /// </summary>
    public class GitXlinkTranslator : IGitXlinkTranslator
    {
        public interface IRepositoryMapper
        {
            GitRepositoryMapping GetRepositoryMapping(RepositorySpec repSpec);
            GitRepositoryMapping GetRepositoryMapping(string gitUrl);
        }

        public class IgnoredEntries
        {
            public List<string> GitUrls = new List<string>();
            public List<string> RepNames = new List<string>();
        }

        public GitXlinkTranslator(
            RepositoryInfo repInfo,
            IRepositoryMapper repositoryMapper,
            RepositoryTranslator.IPlasticOperationsBuilder plasticOperationsBuilder,
            IgnoredEntries ignoredEntries)
        {
            mRepInfo = repInfo;
            mRepositoryMapper = repositoryMapper;
            mPlasticOperationsBuilder = plasticOperationsBuilder;
            // A null argument becomes empty lists, so the ignore checks below need no null test.
            mIgnoredEntries = ignoredEntries ?? new IgnoredEntries();
        }

        public Xlink GetNewXlink(TreeForeignXlink foreignXlink)
        {
            if (IsIgnoredUrl(foreignXlink.TargetUrl))
                return null;

            // Looked up only after the ignore check, so ignored URLs never reach the mapper.
            GitRepositoryMapping mapping = mRepositoryMapper.GetRepositoryMapping(
                foreignXlink.TargetUrl);

            Guid csetGuid;
            // A false result means the commit is unsynced and the mapping skips unresolved xlinks;
            // otherwise the helper throws.
            if (!TryGetCommitChangeset(mapping, foreignXlink, out csetGuid))
                return null;

            Xlink result = new Xlink();
            // A fresh GUID on each call, so every new xlink gets its own identity.
            result.GUID = Guid.NewGuid();
            result.Name = foreignXlink.Name;
            // The xlink always points at the root of the target repository.
            result.Root = ROOT_PATH;
            result.ChangesetGuid = csetGuid;
            result.RepSpec = mapping.PlasticRepository;
            result.Writable = mapping.bIsWritable;
            result.RelativeServer = mapping.bIsRelativeServer;
            // Starts with an empty list rather than null, so later rule lookups can iterate it.
            result.ExpansionRules = new List<ExpansionRule>();
            return result;
        }

        /// <summary>
        /// The xlink keeps everything of parent but the changeset, which follows the submodule
        /// commit.
        /// </summary>
        public Xlink GetEditedXlink(TreeForeignXlink foreignXlink, Xlink parent)
        {
            if (IsIgnoredUrl(foreignXlink.TargetUrl))
                return null;

            GitRepositoryMapping mapping = mRepositoryMapper.GetRepositoryMapping(
                foreignXlink.TargetUrl);

            Guid csetGuid;
            if (!TryGetCommitChangeset(mapping, foreignXlink, out csetGuid))
                return null;

            // Works on a clone so parent stays untouched; only its changeset is replaced.
            Xlink result = parent.CloneXlink();
            result.SetNewChangeset(csetGuid);
            return result;
        }

        public TreeForeignXlink GetForeignXlinkNode(Xlink xlink, string rootRepName, long rootCset)
        {
            // A null RepSpec skips the name filter and is still passed to the mapper.
            if (xlink.RepSpec != null && mIgnoredEntries.RepNames.Contains(xlink.RepSpec.Name))
                return null;

            GitRepositoryMapping mapping = mRepositoryMapper.GetRepositoryMapping(xlink.RepSpec);

            string commit = GetTranslator(mapping).GetChangesetCommit(
                xlink.ChangesetGuid, rootRepName, rootCset);

            // A null commit covers three cases: the repository is missing, the changeset is
            // missing, or the changeset was never synced.
            if (commit == null)
            {
                if (mapping.bSkipUnresolvedXlinks)
                    return null;

                throw new Exception(string.Format(
                    "The xlink '{0}' of cs:{1}@{2} points to a changeset of {3} that is not synced with git",
                    xlink.Name, rootCset, rootRepName, xlink.RepSpec));
            }

            // The node takes its URL from the mapping, not from the xlink.
            return new TreeForeignXlink(commit, xlink.Name, mapping.GitRepository.Url);
        }

        public bool IsSameTargetRepository(TreeForeignXlink foreignXlink, Xlink xlink)
        {
            GitRepositoryMapping mapping = mRepositoryMapper.GetRepositoryMapping(
                foreignXlink.TargetUrl);

            // A URL the mapper cannot map gives false instead of failing.
            return mapping != null && mapping.PlasticRepository.Equals(xlink.RepSpec);
        }

        bool TryGetCommitChangeset(
            GitRepositoryMapping mapping, TreeForeignXlink foreignXlink, out Guid csetGuid)
        {
            // Guid.Empty is the translator's answer for a commit it cannot resolve.
            csetGuid = GetTranslator(mapping).GetCommitChangeset(foreignXlink.Revision);

            if (csetGuid != Guid.Empty)
                return true;

            // With skipping enabled, the caller gets false and drops the submodule instead of
            // aborting the sync.
            if (mapping.bSkipUnresolvedXlinks)
                return false;

            throw new Exception(string.Format(
                "The submodule '{0}' of {1} points to the commit {2} of {3}, which is not synced",
                foreignXlink.Name, mRepInfo.Name, foreignXlink.Revision, foreignXlink.TargetUrl));
        }

        RepositoryTranslator GetTranslator(GitRepositoryMapping mapping)
        {
            RepositoryTranslator result;
            // Reusing the translator keeps its lazily built operations and changeset storage, so
            // they are set up once per mapping instead of once per xlink.
            if (mTranslators.TryGetValue(mapping, out result))
                return result;

            result = new RepositoryTranslator(mapping, mPlasticOperationsBuilder);
            mTranslators.Add(mapping, result);
            return result;
        }

        bool IsIgnoredUrl(string url)
        {
            // A null URL is never ignored. The match is an exact, case-sensitive string
            // comparison.
            return url != null && mIgnoredEntries.GitUrls.Contains(url);
        }

        readonly RepositoryInfo mRepInfo;
        readonly IRepositoryMapper mRepositoryMapper;
        readonly RepositoryTranslator.IPlasticOperationsBuilder mPlasticOperationsBuilder;
        readonly IgnoredEntries mIgnoredEntries;

        /// <summary>
        /// Keyed by mapping and filled lazily by GetTranslator.
        /// </summary>
        readonly Dictionary<GitRepositoryMapping, RepositoryTranslator> mTranslators =
            new Dictionary<GitRepositoryMapping, RepositoryTranslator>();

        /// <summary>
        /// The root of the xlinked repository's tree.
        /// </summary>
        const string ROOT_PATH = "/";
    }
}
