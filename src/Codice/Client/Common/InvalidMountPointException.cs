/*
 * Client exception for the INVALID_MOUNT_POINT key that keeps the mount and workspace.
 * GetExceptionArguments supplies {0} mount path, {1} repository display string and {2} workspace
 * client path to the translated message.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.Client.Common
{
    public class InvalidMountPointException : CmClientException
    {
        public InvalidMountPointException(
            MountPointWithPath mount,
            WorkspaceInfo wkInfo) :
            base("INVALID_MOUNT_POINT")
        {
            mMount = mount;
            mWkInfo = wkInfo;
        }

        public override object[] GetExceptionArguments()
        {
            return new object[] 
            { 
                mMount.MountPath,
                mMount.RepSpec.ToDisplayString(),
                mWkInfo.ClientPath
            };
        }

        MountPointWithPath mMount;
        WorkspaceInfo mWkInfo;
    }
}
