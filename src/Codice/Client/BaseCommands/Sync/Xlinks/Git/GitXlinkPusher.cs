using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.CM.Common.Tree;
using Codice.Foreign;
using Codice.Foreign.Git.Submodules;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync.Xlinks.Git
{
    /// <summary>
    /// Keeps the root .gitmodules of a git tree in step with its xlinks, which the translator has
    /// already turned into submodule nodes with their target URLs.
    /// </summary>
    public class GitXlinkPusher
    {
        public interface IDownloader
        {
            string GetTmpDiskPath();
        }

        public GitXlinkPusher(IDownloader downloader, GitXlinkTranslator xlinkTranslator)
        {
            mDownloader = downloader;
        }

        /// <summary>
        /// Adds an entry for every submodule node missing from the root .gitmodules and sets the
        /// URL of those listed with another one. The file is rewritten only when an entry
        /// changes, so a tree pulled from git gives back the same blob. A .gitmodules that is a
        /// reference to an already stored blob can't be read here and is kept as it is.
        /// </summary>
        public void UpdateGitModules(TreeForeignNode foreignTree, TreeNode tree)
        {
            List<Submodule> xlinks = new List<Submodule>();
            CollectXlinks(foreignTree, string.Empty, xlinks);

            if (xlinks.Count == 0)
                return;

            TreeForeignNode modulesNode =
                foreignTree.GetChildByName(SubmoduleParser.SUBMODULES_FILE_NAME);

            IList<Submodule> submodules = new List<Submodule>();

            if (modulesNode != null)
            {
                TreeForeignBlob modulesBlob = modulesNode as TreeForeignBlob;

                if (modulesBlob == null || modulesBlob.DiskPath == null)
                {
                    mLog.WarnFormat(
                        "The {0} file is not on disk, it is kept as it is",
                        SubmoduleParser.SUBMODULES_FILE_NAME);
                    return;
                }

                submodules = SubmoduleParser.GetSubmodules(modulesBlob.DiskPath);
            }

            if (!MergeXlinks(submodules, xlinks))
                return;

            string modulesFile = mDownloader.GetTmpDiskPath();
            SubmoduleParser.WriteSubmodules(modulesFile, submodules);

            if (modulesNode != null)
                foreignTree.RemoveChild(modulesNode);

            foreignTree.AddChild(new TreeForeignBlob(
                SubmoduleParser.SUBMODULES_FILE_NAME,
                TreeForeignNode.Mode.NonExecutableFile,
                modulesFile));
        }

        static void CollectXlinks(
            TreeForeignNode node, string parentPath, List<Submodule> result)
        {
            if (node.ChildrenCount == 0)
                return;

            foreach (TreeForeignNode child in node.Children)
            {
                string childPath = parentPath.Length == 0
                    ? child.Name
                    : parentPath + "/" + child.Name;

                TreeForeignXlink xlink = child as TreeForeignXlink;

                if (xlink != null)
                {
                    Submodule submodule = new Submodule();
                    submodule.Path = childPath;
                    submodule.Url = xlink.TargetUrl;
                    result.Add(submodule);
                    continue;
                }

                if (child.IsDirectory)
                    CollectXlinks(child, childPath, result);
            }
        }

        static bool MergeXlinks(IList<Submodule> submodules, List<Submodule> xlinks)
        {
            bool bChanged = false;

            foreach (Submodule xlink in xlinks)
            {
                Submodule existing = FindByPath(submodules, xlink.Path);

                if (existing == null)
                {
                    submodules.Add(xlink);
                    bChanged = true;
                    continue;
                }

                if (existing.Url == xlink.Url)
                    continue;

                existing.Url = xlink.Url;
                bChanged = true;
            }

            return bChanged;
        }

        static Submodule FindByPath(IList<Submodule> submodules, string path)
        {
            foreach (Submodule submodule in submodules)
            {
                if (submodule.Path == path)
                    return submodule;
            }

            return null;
        }

        readonly IDownloader mDownloader;

        static readonly ILog mLog = LogManager.GetLogger("GitXlinkPusher");
    }
}
