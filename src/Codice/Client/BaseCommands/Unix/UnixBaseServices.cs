/*
 * Static helpers for Unix file system work, passed on to a platform resolver that the factory
 * picks once when the class is first used. Permission reads return -1 on Windows. Permission
 * writes may add the owner write bit and wrap failures in a "chmod" message with the path. The UTC
 * symlink time read logs an error and returns the current time instead of throwing.
 */
namespace Codice.Client.BaseCommands.Unix
{
    public static class UnixBaseServices
    {
        /// <summary>
        /// Whole seconds since 1970-01-01 UTC. The cast drops fractions, so 00:01:30.7 on that day
        /// gives 90.
        /// </summary>
        public static long ConvertToUnixTime(System.DateTime datetime)
        {
            System.DateTime sTime = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
            return (long)((datetime - sTime).TotalSeconds);
        }

        /// <summary>
        /// On Windows -1 is returned and the disk is never touched. Otherwise the raw mode read
        /// from disk goes through UnixPermissions.
        /// </summary>
        internal static int GetItemFSProtection(string path, bool bDir)
        {
            if (Codice.Utils.PlatformIdentifier.IsWindows())
                return -1;

            int prot = mFSResolver.GetItemFSProtection(path, bDir);
            return GetItemFSProtection(prot);
        }

        internal static int GetItemFSProtection(int prot)
        {
            return UnixPermissions.GetItemFSProtection(prot);
        }

        internal static void SetItemFSProtection(string path, bool bDir, int protection, bool bForceKeepWritable)
        {
            // The owner write bit is also added when the client configuration does not set files
            // as read-only.
            if (bForceKeepWritable | bDir || !Codice.Client.Common.ClientConfig.Get().SetFilesAsReadOnly())
            {
                //If file is dir or forceKeepWritable == true, add write permissons
                protection |= UnixPermissions.GetPermissionS_IWUSR();
            }

            try
            {
                mFSResolver.SetItemFSProtection(path, bDir, protection);
            }
            catch (System.Exception e)
            {
                // The new exception carries only the message text and the item path.
                throw new System.Exception(string.Format("chmod: {0}. Item: {1}", e.Message, path));
            }
        }

        /// <summary>
        /// A failed read is logged and gives DateTime.Now, so callers always get a value.
        /// </summary>
        internal static System.DateTime GetSymlinkLastWriteTimeUtc(string path)
        {
            try
            {
                return mFSResolver.GetSymlinkLastWriteTimeUtc(path);
            }
            catch (System.Exception e)
            {
                mSymlinkLog.ErrorFormat("Error getting last write time for file {0}. {1}. Returning DateTime.Now",
                    path, e.Message);
                return System.DateTime.Now;
            }
        }

        /// <summary>
        /// Unlike the UTC version, errors from the resolver are not caught here.
        /// </summary>
        internal static System.DateTime GetSymlinkLastWriteTime(string path)
        {
            return mFSResolver.GetSymlinkLastWriteTime(path);
        }

        internal static void DeleteSymlink(string path)
        {
            mFSResolver.DeleteSymlink(path);
        }

        internal static bool IsSymlinkOnDisk(string path)
        {
            return mFSResolver.IsSymlinkOnDisk(path);
        }

        internal static void MoveSymlinkOnDisk(string oldPath, string newPath)
        {
            mFSResolver.MoveSymlinkOnDisk(oldPath, newPath);
        }

        internal static void UpdateSymlink(string path, string newTarget)
        {
            mFSResolver.UpdateSymlink(path, newTarget);
        }

        static IUnixDiskAccess mFSResolver = UnixDiskAccessFactory.GetFSResolver();
        private static readonly Codice.LogWrapper.ILog mSymlinkLog = Codice.LogWrapper.LogManager.GetLogger("Symlink");
    }
}
