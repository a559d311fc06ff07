/*
 * Matches full paths against filters built from three copies of the same named configuration file:
 * the workspace's own copy, the install-location copy, and a global copy resolved for the
 * workspace or repository. Each source is loaded into its own filter. These are then merged in
 * that order into a fresh filter, skipping any that are null or empty. Match converts the path to
 * a workspace-relative server form before asking PathMatcher. BranchNameResolver, also here,
 * caches branch names by id and formats them with a br: prefix.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Matcher;
using Codice.Client.BaseCommands.Config;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public abstract class WorkspacePathMatcher
    {
        public bool Match(string fullPath, string wkPath)
        {
            // An empty path, or a path with no rules, never matches.
            if (string.IsNullOrEmpty(fullPath))
                return false;

            Filter filter = GetPatternsForPath(fullPath);
            if (filter == null || filter.IsEmpty)
                return false;

            return PathMatcher.Match(
                filter, GetServerPath(fullPath, wkPath ?? string.Empty));
        }

        public bool AreRulesDefinedForPath(string fullPath)
        {
            Filter filter = GetPatternsForPath(fullPath);
            return filter != null && !filter.IsEmpty;
        }

        protected abstract Filter GetPatternsForPath(string fullPath);

        /// <summary>
        /// Only configuration is stored here; no files are read until a subclass builds a filter.
        /// </summary>
        protected WorkspacePathMatcher(
            IGlobalConfig globalConfig,
            string fileName,
            bool bAllowDownloadGlobalConfigFromServer)
        {
            mGlobalConfig = globalConfig;
            mFileName = fileName;
            mbAllowDownloadGlobalConfigFromServer = bAllowDownloadGlobalConfigFromServer;
        }

        protected Filter GetWorkspaceFilter(WorkspaceInfo wkInfo)
        {
            return MergeFilters(
                GetLocalWorkspaceFilter(wkInfo.ClientPath),
                GetMainFilter(),
                GetGlobalFilter(wkInfo));
        }

        protected Filter GetWorkspaceFilterFromRepSpec(
            RepositorySpec repSpec, string wkFilterFilePath)
        {
            // The workspace filter file path is given explicitly here and may be null, which skips
            // it.
            return MergeFilters(
                GetFilterFormFile(wkFilterFilePath),
                GetMainFilter(),
                GetGlobalFilterFromRepSpec(repSpec));
        }

        protected virtual Filter GetMainFilter()
        {
            // The install-location file is loaded on every call, so each filter build rereads it.
            Filter filter = GetNewFilter();
            FilterReader.LoadMatchPatterns(
                filter, WorkspaceFilter.GetInstallConfigurationFile(mFileName));
            return filter;
        }

        protected virtual string GetWorkspaceConfigurationFile(string wkPath)
        {
            return WorkspaceFilter.GetWorkspaceConfigurationFile(wkPath, mFileName);
        }

        protected virtual Filter GetNewFilter()
        {
            return WorkspaceFilter.GetNewFilter();
        }

        /// <summary>
        /// Paths inside the workspace become repository-relative paths. Outside it, Windows paths
        /// only swap separators, so D:\other\x.bin becomes D:/other/x.bin, and other platforms
        /// return the path unchanged.
        /// </summary>
        protected static string GetServerPath(string fullPath, string wkPath)
        {
            if (WorkspacePath.InCmPath(fullPath, wkPath))
                return WorkspacePath.CmPathFromWorkspacePath(fullPath, wkPath);

            if (!PlatformIdentifier.IsWindows())
                return fullPath;

            return fullPath.Replace('\\', '/');
        }

        Filter GetLocalWorkspaceFilter(string wkPath)
        {
            return GetFilterFormFile(GetWorkspaceConfigurationFile(wkPath));
        }

        Filter GetFilterFormFile(string filePath)
        {
            // A null or empty path yields no filter, which MergeFilters then skips.
            if (string.IsNullOrEmpty(filePath))
                return null;

            Filter filter = GetNewFilter();
            FilterReader.LoadMatchPatterns(filter, filePath);
            return filter;
        }

        Filter GetGlobalFilter(WorkspaceInfo wkInfo)
        {
            if (wkInfo == null
                || string.IsNullOrEmpty(wkInfo.ClientPath))
                return null;

            // A workspace under the global-configuration workspace base path gets no global
            // filter. The check is a prefix comparison that ignores case only on Windows.
            if (IsConfigWorkspace(wkInfo.ClientPath))
                return null;

            string globalFilterPath =
                mGlobalConfig.GetGlobalConfigFileNameForWorkspace(
                    wkInfo,
                    "workspacetree",
                    mFileName,
                    mbAllowDownloadGlobalConfigFromServer);

            // A null path means no global file applies.
            if (globalFilterPath == null)
                return null;

            Filter filter = GetNewFilter();
            FilterReader.LoadMatchPatterns(filter, globalFilterPath);
            return filter;
        }

        Filter GetGlobalFilterFromRepSpec(Codice.CM.Common.RepositorySpec repSpec)
        {
            string globalFilterPath =
                mGlobalConfig.GetGlobalConfigFileNameForRepository(
                    repSpec,
                    "workspacetree",
                    mFileName,
                    mbAllowDownloadGlobalConfigFromServer);

            if (globalFilterPath == null)
                return null;

            Filter filter = GetNewFilter();
            FilterReader.LoadMatchPatterns(filter, globalFilterPath);
            return filter;
        }

        bool IsConfigWorkspace(string wkPath)
        {
            string globalConfigWkBasePath = GlobalConfigPath.GetGlobalConfigWorkspaceBasePath();

            mLog.DebugFormat("Checking IsConfigWorkspace - wkPath: '{0}' globalConfigWkBasePath: '{1}'",
                wkPath, globalConfigWkBasePath);

            StringComparison comparison = 
                PlatformIdentifier.IsWindows() ?
                StringComparison.OrdinalIgnoreCase :
                StringComparison.Ordinal;

            // wkPath must be non-null here, which GetGlobalFilter checks before calling.
            return wkPath.StartsWith(
                globalConfigWkBasePath,
                comparison);
        }

        Filter MergeFilters(params Filter[] filters)
        {
            // Filters are added in argument order. When nothing is added, the result is still a
            // non-null empty filter, which Match treats as having no rules.
            Filter filter = GetNewFilter();

            foreach (Filter toAdd in filters)
            {
                if (toAdd == null || toAdd.IsEmpty)
                    continue;

                filter.AddFilter(toAdd);
            }

            return filter;
        }

        readonly IGlobalConfig mGlobalConfig;
        readonly bool mbAllowDownloadGlobalConfigFromServer;

        readonly string mFileName;

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("WorkspacePathMatcher");
    }

    /// <summary>
    /// Resolves branch ids to display names, turning a branch named main into "br:main", and caches
    /// each lookup per id. Unknown ids and -1 give an empty string.
    /// </summary>
    public class BranchNameResolver : IBranchNameResolver
    {
        public BranchNameResolver(RepositoryInfo repInfo)
            : this(repInfo.Id, CmConnection.Get().GetBranchHandler(repInfo.Server))
        {
        }

        public BranchNameResolver(
            Codice.CM.Common.RepId repId,
            Codice.CM.Interfaces.IBranchHandler branchHandler)
        {
            mBrCache = new Dictionary<long, string>();

            mBrHandler = branchHandler;
            mRepId = repId;
        }

        public string GetBranchName(long brId)
        {
            if (brId == -1)
                return string.Empty;

            // A lookup that finds no branch is cached as empty, so that branch isn't requested
            // again. A handler exception skips the Add, so failures aren't cached.
            if (!mBrCache.TryGetValue(brId, out string brName))
            {
                BranchInfo brInfo = mBrHandler.GetBranchInfo(mRepId, brId);

                if (brInfo != null)
                    brName = brInfo.Name;
                else
                    brName = string.Empty;

                mBrCache.Add(brId, brName);
            }

            if (string.IsNullOrEmpty(brName))
                return string.Empty;

            // mBrNameFormat is protected, so a subclass can change the prefix.
            return string.Format(mBrNameFormat, brName);
        }

        public string GetProtectedBranchName(long brId)
        {
            // Works like GetBranchName, but any exception is logged, with its stack trace at debug
            // level, and turned into an empty string.
            try
            {
                return GetBranchName(brId);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "Error resolving the branch name for br:{0} repId:{1}. Error: {2}",
                    brId, mRepId, ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);

                return string.Empty;
            }
        }

        protected Dictionary<long, string> mBrCache;
        Codice.CM.Common.RepId mRepId;
        Codice.CM.Interfaces.IBranchHandler mBrHandler;
        protected string mBrNameFormat = "br:{0}";

        static readonly ILog mLog = LogManager.GetLogger("BranchNameResolver");
    }
}
