/*
 * Groups three independent static checks used when validating server storage and configuration.
 * CheckFileVersion compares a storage file's format version with the supported one; on any
 * mismatch it logs, raises an alert and throws. CheckSingleCloudProvider accepts no cloud provider
 * or exactly one, and otherwise builds an error naming the clashing providers. CloudFolderName
 * validates a folder name against lowercase, hyphen and length rules, and can propose a corrected
 * value. The only state shared is the logger in CheckFileVersion.
 */
using System;

using Codice.LogWrapper;

using Codice.CM.Server;

using Codice.CM.Common;

namespace DatalayerFs
{
    /// <summary>
    /// Public so the message constants and Check can be used outside this assembly.
    /// </summary>
    public static class CheckFileVersion
    {
        /// <summary>
        /// {0} receives the file path. This is the message for files older than the supported
        /// version.
        /// </summary>
        public const string OLDER_VERSION_ERROR_FORMAT = "The content of " +
            "'{0}' was not upgraded to the server version (check the log for " +
            "further info about the upgrade process). You can restart the " +
            "server to retry the upgrade. If the problem persists, please " +
            "contact helpdesk@mail.example for assistance.";

        public const string NEWER_VERSION_MULTI_INSTANCE_SERVER_ERROR = "The " +
            "server is upgrading to a new version and this operation cannot be " +
            "attended by the current instance. Please wait a few minutes and retry " +
            "the operation when the upgrade of the server is finished.";

        public const string NEWER_VERSION_STANDARD_SERVER_ERROR_FORMAT = "The " +
            "file '{0}' is using a newer format version than the supported by the " +
            "server, probably the backend has been used by a newer server version. " +
            "Please update your server version.";

        /// <summary>
        /// Returns only when the versions are equal; any other combination throws. Example: file
        /// version 3 with supported version 5 takes the older branch, logs, raises a Critical alert
        /// and throws the older-version message.
        /// </summary>
        public static void Check(
            string filePath,
            short fileVersion,
            short supportedVersion,
            bool bIsMultiInstance,
            IActiveAlertTopic metadataAlertTopic)
        {
            if (fileVersion == supportedVersion)
                return;

            if (fileVersion < supportedVersion)
            {
                mLog.ErrorFormat("The file '{0}' is using an old format version. It is on version {1} but the version {2} is needed.",
                                 filePath, fileVersion, supportedVersion);

                metadataAlertTopic.Critical("The Jet file '{0}' is using an old format and cannot be open.", filePath);

                throw new Exception(string.Format(
                    OLDER_VERSION_ERROR_FORMAT, filePath));
            }

            // Reached only when fileVersion is greater than supportedVersion.
            mLog.ErrorFormat("The file '{0}' is using a newer format version than the supported version by the server. It is on version {1} but the version {2} is needed.",
                             filePath, fileVersion, supportedVersion);

            // In a multi-instance server, a newer file may come from another instance already
            // upgraded, so the alert is an Error rather than Critical and the message omits the
            // path.
            if (bIsMultiInstance)
            {
                metadataAlertTopic.Error("The Jet file '{0}' is using an newer format and cannot by this instance. An upgrade could be in progress.", filePath);

                throw new Exception(NEWER_VERSION_MULTI_INSTANCE_SERVER_ERROR);
            }

            metadataAlertTopic.Critical("The Jet file '{0}' is using an newer format and cannot be open.", filePath);

            throw new Exception(string.Format(
                NEWER_VERSION_STANDARD_SERVER_ERROR_FORMAT, filePath));
        }

        static readonly ILog mLog = LogManager.GetLogger(
            "datalayerfs");
    }

    static class CheckSingleCloudProvider
    {
        /// <summary>
        /// Returns false and fills singleCloudProviderError when two or more providers are
        /// configured. A value counts as configured when it is not null, empty or whitespace.
        /// </summary>
        internal static bool IsOk(
            string azureConneString,
            string s3AccessKey,
            string googleBucket,
            string tencentSecretId,
            out string singleCloudProviderError)
        {
            // The error stays empty whenever true is returned.
            singleCloudProviderError = string.Empty;

            bool hasGoogleCloud = !string.IsNullOrWhiteSpace(googleBucket);
            bool hasAzureCloud = !string.IsNullOrWhiteSpace(azureConneString);
            bool hasAwsS3 = !string.IsNullOrWhiteSpace(s3AccessKey);
            bool hasTencentCloud = !string.IsNullOrWhiteSpace(tencentSecretId);

            if (!hasGoogleCloud && !hasAzureCloud && !hasAwsS3 && !hasTencentCloud)
                return true; //NO CLOUD

            // S3 is checked first, so its message lists every other provider configured with it,
            // for example "Amazon S3 and Azure and Tencent cannot be defined at the same time."
            if (hasAwsS3)
            {
                if (!hasAzureCloud && !hasGoogleCloud && !hasTencentCloud)
                    return true;// SHARED S3

                singleCloudProviderError = string.Format("Amazon " +
                    "S3{0}{1}{2} cannot be defined at the same time.",
                    hasAzureCloud ? " and Azure" : string.Empty,
                    hasGoogleCloud ? " and Google Cloud" : string.Empty,
                    hasTencentCloud ? " and Tencent" : string.Empty);

                return false;
            }

            if (hasAzureCloud)
            {
                // S3 has already been ruled out here, so only Google and Tencent can clash with
                // Azure.
                if (!hasGoogleCloud && !hasTencentCloud)
                    return true; // SHARED AZURE 

                singleCloudProviderError = string.Format("Azure " +
                    "S3{0}{1} cannot be defined at the same time.",
                    hasGoogleCloud ? " and Google Cloud" : string.Empty,
                    hasTencentCloud ? " and Tencent" : string.Empty);

                return false;
            }

            if (hasGoogleCloud)
            {
                if (!hasTencentCloud)
                    return true; // GOOGLE CLOUD

                singleCloudProviderError = "Google and Tencent Cloud " +
                    "cannot be defined at the same time.";

                return false;
            }

            // Reached only when Tencent is the single configured provider.
            return true;
        }
    }

    static class CloudFolderName
    {
        private const int MIN_LENGTH = 3;
        /// <summary>
        /// Both bounds are inclusive: lengths 3 through 63 are accepted.
        /// </summary>
        private const int MAX_LENGTH = 63;

        internal static bool IsValidValue(string serverId)
        {
            if (string.IsNullOrWhiteSpace(serverId))
                return false;

            if (serverId.Length < MIN_LENGTH)
                return false;

            if (serverId.Length > MAX_LENGTH)
                return false;

            // The pattern requires a lowercase letter or digit at the start and end and allows
            // only single hyphens between them. Example: "my-server1" passes, while "my--server"
            // and "-abc" fail.
            return System.Text.RegularExpressions.Regex.IsMatch(
                serverId, "^[a-z0-9](-?[a-z0-9]+)*$");
        }

        /// <summary>
        /// Always returns the rules text, and appends a proposed value only when one can be derived
        /// from serverId.
        /// </summary>
        internal static string GetValidValueMessage(string serverId)
        {
            string result = "It may only contain lowercase letters, numbers, and " +
                "hyphens, and must begin with a letter or a number. \nEach hyphen " +
                "must be preceded and followed by a non-hyphen character. \n" +
                "It must also be between 3 and 63 characters long. \n";

            string validValue = GetValidValue(serverId);
            if (string.IsNullOrEmpty(validValue))
                return result;

            result += string.Format("The proposed value is '{0}'.", validValue);
            return result;
        }

        /// <summary>
        /// Example: "My_Server!!" is lowercased to "my_server!!", each other character becomes '-'
        /// giving "my-server--", repeated hyphens collapse to "my-server-", and trimming gives
        /// "my-server".
        /// </summary>
        private static string GetValidValue(string serverId)
        {
            if (string.IsNullOrWhiteSpace(serverId))
                return null;

            string result = serverId.ToLower();
            result = System.Text.RegularExpressions.Regex.Replace(
                result, "[^a-z0-9]", "-");
            while (result.Contains("--"))
                result = result.Replace("--", "-");

            result = result.TrimStart('-').TrimEnd('-');

            // Example: "A!" reduces to "a", which is too short, so no proposal is made.
            if (result.Length < MIN_LENGTH)
                return null;

            if (result.Length <= MAX_LENGTH)
                return result;

            // After hyphens are collapsed at most one hyphen can be left at the cut, so the result
            // is 62 or 63 characters.
            return result.Substring(0, MAX_LENGTH).TrimEnd('-');
        }
    }
}
