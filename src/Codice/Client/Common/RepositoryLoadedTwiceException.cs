/*
 * Client exception for the REPOSITORY_LOADED_TWICE_ON_WK key that holds two mount points. The
 * message gets {0} the first mount's repository display string, then {1} and {2} the two mount
 * paths, so only the first mount's repository appears in the text.
 */
using Codice.CM.Common.Mount;

namespace Codice.Client.Common
{
    public class RepositoryLoadedTwiceException : CmClientException
    {
        public RepositoryLoadedTwiceException(
            MountPointWithPath mount1, MountPointWithPath mount2)
            : base("REPOSITORY_LOADED_TWICE_ON_WK")
        {
            mMount1 = mount1;
            mMount2 = mount2;
        }

        public override object[] GetExceptionArguments()
        {
            return new object[]
            {
                mMount1.RepSpec.ToDisplayString(),
                mMount1.MountPath,
                mMount2.MountPath
            };
        }

        MountPointWithPath mMount1;
        MountPointWithPath mMount2;
    }
}
