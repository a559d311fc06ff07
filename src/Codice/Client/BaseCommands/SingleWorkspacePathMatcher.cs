/*
 * Base for matchers that apply one pattern filter to every path in a single workspace. A subclass
 * must call Initialize or InitializeFromRepSpec, which store the workspace root and build the
 * merged filter. Until then the filter is null, so Match returns false and AreRulesDefined is
 * false.
 */
using System.Xml.Serialization;

using Codice.CM.Common.Matcher;
using Codice.Client.BaseCommands.Config;

namespace Codice.Client.BaseCommands
{
    public abstract class SingleWorkspacePathMatcher : WorkspacePathMatcher
    {
        protected SingleWorkspacePathMatcher(
            IGlobalConfig globalConfig, string fileName, bool bAllowDownloadGlobalConfigFromServer)
            : base(globalConfig, fileName, bAllowDownloadGlobalConfigFromServer)
        {
        }

        protected bool Match(string fullPath)
        {
            return Match(fullPath, mWkPath);
        }

        public bool AreRulesDefined()
        {
            return mWkFilter != null && !mWkFilter.IsEmpty;
        }

        protected void Initialize(Codice.CM.Common.WorkspaceInfo wkInfo)
        {
            mWkPath = wkInfo.ClientPath;
            mWkFilter = GetWorkspaceFilter(wkInfo);
        }

        protected void InitializeFromRepSpec(
            Codice.CM.Common.RepositorySpec repSpec, string wkPath, string wkFilterFilePath)
        {
            mWkPath = wkPath;
            mWkFilter = GetWorkspaceFilterFromRepSpec(repSpec, wkFilterFilePath);
        }

        /// <summary>
        /// The path argument is ignored because all paths share the same filter.
        /// </summary>
        protected override Filter GetPatternsForPath(string path)
        {
            return mWkFilter;
        }

        protected Filter mWkFilter;
        protected string mWkPath;
    }
}
