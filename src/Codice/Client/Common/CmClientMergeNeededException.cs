/*
 * Client exception for the MERGE_NEEDED key that wraps the causing exception and keeps the two
 * changeset ids, the mount and the workspace. The translated text receives them in fixed
 * positions: {0} source id, {1} destination id, {2} repository name, {3} server display string,
 * {4} mount path and {5} workspace client path.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.Client.Common
{
    public class CmClientMergeNeededException : CmClientException
	{
		public CmClientMergeNeededException(
			System.Exception innerException,
            long srcCsetId,
            long dstCsetId,
			MountPointWithPath mount,
			WorkspaceInfo wkInfo) :
			base(innerException, "MERGE_NEEDED")
		{
            mSrcCsetId = srcCsetId;
            mDstCsetId = dstCsetId;
            mMount = mount;
            mWkInfo = wkInfo;
        }

        public WorkspaceInfo WorkpaceInfo { get { return mWkInfo; } }
        public MountPointWithPath Mount { get { return mMount; } }

        public long SrcCset { get { return mSrcCsetId; } }

        public long DstCset { get { return mDstCsetId; } }

        /// <summary>
        /// A null mount or workspace makes this method throw, and CmClientException.Message then
        /// falls back to its default text.
        /// </summary>
        public override object[] GetExceptionArguments()
		{
			return new object[] 
			{ 
				mSrcCsetId,
                mDstCsetId,
				mMount.RepSpec.Name,
				ResolveServer.ToDisplayString(mMount.RepSpec.Server),
				mMount.MountPath,
				mWkInfo.ClientPath
			};
		}

        readonly long mSrcCsetId;
        readonly long mDstCsetId;
        readonly MountPointWithPath mMount;
        readonly WorkspaceInfo mWkInfo;
    }
}
