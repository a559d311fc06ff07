/*
 * Client exception for the REP_CANNOT_BE_LOADED_INSIDE_ITSELF key that keeps a repository and two
 * paths. It exposes them as properties for callers and passes them to the message in this order:
 * {0} repository display string, {1} the new path and {2} the parent loaded path.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class RepositoryLoadedInsideItselfException : CmClientException
    {
        public RepositoryLoadedInsideItselfException(
            RepositorySpec repSpec, string newCmPath, string parentLoadedCmPath)
            : base("REP_CANNOT_BE_LOADED_INSIDE_ITSELF")
        {
            mRepSpec = repSpec;
            mNewCmPath = newCmPath;
            mParentLoadedCmPath = parentLoadedCmPath;
        }

        public RepositorySpec RepSpec { get { return mRepSpec; } }
        public string NewCmPath { get { return mNewCmPath; } }
        public string ParentLoadedCmPath { get { return mParentLoadedCmPath; } }

        public override object[] GetExceptionArguments()
        {
            return new object[]
            {
                mRepSpec.ToDisplayString(),
                mNewCmPath,
                mParentLoadedCmPath
            };
        }

        RepositorySpec mRepSpec;
        string mNewCmPath;
        string mParentLoadedCmPath;
    }
}
