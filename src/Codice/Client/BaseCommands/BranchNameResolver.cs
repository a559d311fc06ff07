/*
 * Turns numeric branch ids into display names in the form "br:{name}", asking the branch handler
 * once per id and caching every answer, including empty ones. GetProtectedBranchName runs the same
 * lookup but logs any exception and returns an empty string instead.
 */
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public class BranchNameResolver : IBranchNameResolver
    {
        /// <summary>
        /// Gets the branch handler for the repository's server from the shared connection.
        /// </summary>
        public BranchNameResolver(RepositoryInfo repInfo):
            this(repInfo.Id,
                CmConnection.Get().GetBranchHandler(repInfo.Server))
        {
        }

        public string GetBranchName(long brId)
        {
            // -1 means no branch, so it returns empty without calling the handler or adding a
            // cache entry.
            if (brId == -1)
                return string.Empty;

            string brName;

            if (!mBrCache.TryGetValue(brId, out brName))
            {
                BranchInfo brInfo = mBrHandler.GetBranchInfo(mRepId, brId);

                if (brInfo != null)
                    brName = brInfo.Name;
                else
                    brName = string.Empty;

                // Empty names are cached too, so an unknown id is queried only once; if
                // GetBranchInfo throws, nothing is cached and the next call tries again.
                mBrCache.Add(brId, brName);
            }

            if (string.IsNullOrEmpty(brName))
                return string.Empty;

            // For example, the name "main" gives "br:main".
            return string.Format(mBrNameFormat, brName);
        }

        public string GetProtectedBranchName(long brId)
        {
            try
            {
                return GetBranchName(brId);
            }
            catch (System.Exception ex)
            {
                mLog.WarnFormat(
                    "Error resolving the branch name for br:{0} repId:{1}. Error: {2}",
                    brId, mRepId, ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
                return string.Empty;
            }
        }

        protected string mBrNameFormat = "br:{0}";

        protected Dictionary<long, string> mBrCache;

        private static readonly ILog mLog = LogManager.GetLogger("BranchNameResolver");

        public BranchNameResolver(RepId repId , IBranchHandler branchHandler)
        {
            mBrCache = new Dictionary<long, string>();

            mBrHandler = branchHandler;
            mRepId = repId;
        }

        private RepId mRepId;
        private IBranchHandler mBrHandler;
    }
}
