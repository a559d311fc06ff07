/*
 * Defines client-side exceptions whose Message is resolved through ClientCommonLocalization. Each
 * subclass passes an upper-case underscore key to the CmException base. When the text needs
 * values, the subclass overrides GetExceptionArguments to return them in placeholder order.
 * Reading Message converts the key to a ClientCommonLocalization.Name and formats its translation
 * with those arguments. If any step throws, it falls back to a default message and then to fixed
 * text. CredentialsExceptionChecker separately classifies credential failures by exception type or
 * key.
 */
using System;
using System.Runtime.Serialization;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.LogWrapper;

namespace Codice.Client.Common
{
    public class CredentialsExceptionChecker
    {
        /// <summary>
        /// True for the two credential exception types, or for any CmException whose key is
        /// INVALID_CREDENTIALS. ex must not be null: the type checks are false for null, so
        /// KeyMessage is then read from a null reference.
        /// </summary>
        public static bool IsCredentialsException(CmException ex)
        {
            return (ex is CmInvalidPasswordException) ||
                   (ex is CmUserUnknownException) ||
                   (ex.KeyMessage == "INVALID_CREDENTIALS");
        }
    }

    public class CmClientException : CmException
    {
        public CmClientException(string messageId)
            : base(messageId)
        {
        }

        public CmClientException(string messageId, params object[] param)
            : base(messageId, param)
        {
        }

        public CmClientException(Exception innerException, string messageId)
            : base(innerException, messageId)
        {
        }

        public CmClientException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public CmClientException(
            Exception innerException, string messageId, params object[] param)
            : base(innerException, messageId, param)
        {
        }

        /// <summary>
        /// Tries the localized text for KeyMessage first, then the base class's mDefaultMessage
        /// when it is non-empty, then a fixed sentence. Message therefore never returns null or
        /// empty text.
        /// </summary>
        public override string Message
        {
            get
            {
                string localizedMessage;
                if (TryGetLocalizedMessage(KeyMessage, out localizedMessage))
                    return localizedMessage;

                if (!string.IsNullOrEmpty(mDefaultMessage))
                    return mDefaultMessage;

                return "An error occurred processing the request. " +
                    "No more information is available. " +
                    "Please check the logs to get more information.";
            }
        }

        /// <summary>
        /// Any exception from key conversion, argument gathering or formatting is caught and
        /// logged, and the method reports failure instead of letting Message throw. An unknown key,
        /// for example, makes Enum.Parse throw and ends up here.
        /// </summary>
        bool TryGetLocalizedMessage(string keyMessage, out string message)
        {
            try
            {
                message = GetMessageForLegacyResxKey(
                    keyMessage, GetExceptionArguments());
                return true;
            }
            catch
            {
                mLog.ErrorFormat("Failed to translate key {0} from exception",
                    keyMessage);

                message = null;
                return false;
            }
        }

        /// <summary>
        /// Null arguments select the overload that does no formatting, so braces in a translation
        /// are returned literally. A non-null array, even an empty one, goes through String.Format.
        /// </summary>
        static string GetMessageForLegacyResxKey(string keyMessage, object[] arguments)
        {
            ClientCommonLocalization.Name nameKeyInEnum = ClientCommonLocalization
                .ConvertLegacyResxKeyToName(keyMessage);

            if (arguments == null)
                return ClientCommonLocalization.GetString(nameKeyInEnum);

            return ClientCommonLocalization.GetString(nameKeyInEnum, arguments);
        }

        /// <summary>
        /// Shared by this class and all its subclasses; it is written to only when a translation
        /// fails.
        /// </summary>
        static ILog mLog = LogManager.GetLogger("CmClientException");
    }

    public class CannotUpdateWithPendingChangesException : CmClientException
    {
        public CannotUpdateWithPendingChangesException()
            : base("CANNOT_UPDATE_WORKSPACE_CONTAINS_CHANGES")
        {
        }
    }

    public class CmClientMergeNeededException : CmClientException
    {
        public CmClientMergeNeededException(
            Exception innerException, long srcCsetId, long dstCsetId,
            MountPointWithPath mount, WorkspaceInfo wkInfo)
            : base(innerException, "MERGE_NEEDED")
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
        /// The order must match the translation's placeholders: {0} source changeset, {1}
        /// destination changeset, {2} repository name, {3} server display string, {4} mount path,
        /// {5} workspace client path. mMount and mWkInfo are dereferenced here, so a null mount or
        /// workspace makes Message log the failure and fall back.
        /// </summary>
        public override object[] GetExceptionArguments()
        {
            return new object[] {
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

    public class CmNoContentToCompareException : CmClientException
    {
        public CmNoContentToCompareException()
            : base("NO_CONTENT_TO_COMPARE")
        {
        }
    }

    /// <summary>
    /// Takes its key from the caller, so the message resolves only if that key converts to a Name
    /// member.
    /// </summary>
    public class PendingChangesException : CmClientException
    {
        public PendingChangesException(string messageId)
            : base(messageId)
        {
        }
    }

    public class RepositoryLoadedTwiceException : CmClientException
    {
        private MountPointWithPath mMount1;
        private MountPointWithPath mMount2;

        public RepositoryLoadedTwiceException(
            MountPointWithPath mount1,
            MountPointWithPath mount2)
            : base("REPOSITORY_LOADED_TWICE_ON_WK")
        {
            mMount1 = mount1;
            mMount2 = mount2;
        }

        /// <summary>
        /// Fills {0} with the first mount's repository and {1} and {2} with the two mount paths.
        /// The second mount's repository is not included.
        /// </summary>
        public override object[] GetExceptionArguments()
        {
            return new object[] {
                mMount1.RepSpec.ToDisplayString(),
                mMount1.MountPath,
                mMount2.MountPath
            };
        }
    }

    public class InvalidMountPointException : CmClientException
    {
        private MountPointWithPath mMount;
        private WorkspaceInfo mWkInfo;

        public InvalidMountPointException(
            MountPointWithPath mount,
            WorkspaceInfo wkInfo)
            : base("INVALID_MOUNT_POINT")
        {
            mMount = mount;
            mWkInfo = wkInfo;
        }

        /// <summary>
        /// Fills {0} with the mount path, {1} with the repository display string and {2} with the
        /// workspace client path.
        /// </summary>
        public override object[] GetExceptionArguments()
        {
            return new object[] {
                mMount.MountPath,
                mMount.RepSpec.ToDisplayString(),
                mWkInfo.ClientPath
            };
        }
    }

    public class RepositoryLoadedInsideItselfException : CmClientException
    {
        public RepositoryLoadedInsideItselfException(
            RepositorySpec repSpec,
            string newCmPath,
            string parentLoadedCmPath)
            : base("REP_CANNOT_BE_LOADED_INSIDE_ITSELF")
        {
            mRepSpec = repSpec;
            mNewCmPath = newCmPath;
            mParentLoadedCmPath = parentLoadedCmPath;
        }

        public RepositorySpec RepSpec { get { return mRepSpec; } }
        public string NewCmPath { get { return mNewCmPath; } }
        public string ParentLoadedCmPath { get { return mParentLoadedCmPath; } }

        /// <summary>
        /// Fills {0} with the repository display string, {1} with the new path and {2} with the
        /// parent path that is already loaded.
        /// </summary>
        public override object[] GetExceptionArguments()
        {
            return new object[] {
                mRepSpec.ToDisplayString(),
                mNewCmPath,
                mParentLoadedCmPath
            };
        }

        readonly RepositorySpec mRepSpec;
        readonly string mNewCmPath;
        readonly string mParentLoadedCmPath;
    }

    public class CannotPerformPartialCheckinException : CmClientException
    {
        public CannotPerformPartialCheckinException()
            : base("CANNOT_PERFORM_PARTIAL_CHECKIN")
        {
        }
    }

    public class CannotPerformPartialUndoException : CmClientException
    {
        public CannotPerformPartialUndoException()
            : base("CANNOT_PERFORM_PARTIAL_UNDO")
        {
        }
    }
}
