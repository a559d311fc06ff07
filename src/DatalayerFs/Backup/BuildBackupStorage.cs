/*
 * Picks the remote storage that a backup is uploaded to, using the server's file-storage
 * configuration for one organization and repository. Providers are checked in a fixed order: S3,
 * Azure, Google, then Tencent. The first provider whose required settings are all non-empty is
 * used, and null is returned if none qualifies. A static instance set for tests bypasses the whole
 * choice until it is reset.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;

using static DatalayerFs.Backup.DirectoryBackup;

namespace DatalayerFs.Backup
{
    /// <summary>
    /// Provides a static method to get an instance of a <see cref="IBackupStorage"/>
    /// based on provided fsConf.
    /// </summary>
    static class BuildBackupStorage
    {
        internal static IBackupStorage Build(
                FsConf fsConf,
                uint orgId,
                RepId repId)
        {
            // A test instance takes precedence over any configuration and is returned as is for
            // every org and repository.
            if (mTestingInstance != null)
                return mTestingInstance;

            // S3 needs all four settings, so a half-filled S3 block falls through to the next
            // provider instead of failing.
            if (!String.IsNullOrEmpty(fsConf.CloudAccessKeyId_S3) &&
                !String.IsNullOrEmpty(fsConf.CloudSecretAccessKey_S3) &&
                !String.IsNullOrEmpty(fsConf.CloudRegion_S3) &&
                !String.IsNullOrEmpty(fsConf.CloudBucket_S3))
            {
                return new UploadBackupToS3(
                        fsConf.CloudAccessKeyId_S3,
                        fsConf.CloudSecretAccessKey_S3,
                        fsConf.CloudRegion_S3,
                        fsConf.CloudBucket_S3,
                        fsConf.ServerId,
                        orgId,
                        repId);
            }

            if (!String.IsNullOrEmpty(fsConf.CloudConnectionString_Azure))
            {
                return new UploadBackupToAzure(
                        fsConf.CloudConnectionString_Azure,
                        fsConf.ServerId,
                        orgId,
                        repId);
            }

            if (!String.IsNullOrEmpty(fsConf.CloudPrivateKeyFile_Google) &&
                !String.IsNullOrEmpty(fsConf.CloudBucket_Google))
            {
                return new UploadBackupToGoogle(
                        fsConf.CloudPrivateKeyFile_Google,
                        fsConf.CloudBucket_Google,
                        fsConf.ServerId,
                        orgId,
                        repId,
                        fsConf.CloudBaseUri);
            }
            // Tencent is checked last, so it is used only when no S3, Azure or Google setup is
            // complete. It also receives a Throttle built from the global blob throttle setting.
            if (!String.IsNullOrEmpty(fsConf.CloudSecretId_Tencent) &&
                !String.IsNullOrEmpty(fsConf.CloudSecretKey_Tencent) &&
                !String.IsNullOrEmpty(fsConf.CloudRegion_Tencent) &&
                !String.IsNullOrEmpty(fsConf.CloudBucket_Tencent))
            {
                return new UploadBackupToTencent(
                        fsConf.CloudBucket_Tencent,
                        fsConf.CloudRegion_Tencent,
                        fsConf.CloudSecretId_Tencent,
                        fsConf.CloudSecretKey_Tencent,
                        fsConf.ServerId,
                        orgId,
                        repId,
                        new Throttle(fsConf.CloudGlobalBlobThrottle),
                        fsConf.CloudBaseUri);
            }

            // Null results when no provider block is complete, for example with an empty
            // configuration.
            return null;
        }

        internal static void SetForTesting(IBackupStorage backupStorage)
        {
            mTestingInstance = backupStorage;
        }

        internal static void ResetForTesting()
        {
            mTestingInstance = null;
        }

        /// <summary>
        /// This field is static and shared by all callers, so a test that sets it must call
        /// ResetForTesting afterwards or later builds keep returning it.
        /// </summary>
        internal static IBackupStorage mTestingInstance;
    }
}
