/*
 * Base client exception whose Message is localized from its message key. Message converts
 * KeyMessage to a ClientCommonLocalization name and fills it with GetExceptionArguments, which
 * subclasses override to supply their own values. Any exception on that path is caught and logged.
 * The text then falls back to mDefaultMessage, and after that to a fixed generic message. A
 * subclass therefore only chooses a key and, where its message needs values, overrides
 * GetExceptionArguments.
 */
using System;
using System.Runtime.Serialization;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.Client.Common
{
    public class CmClientException : CmException
    {
        public CmClientException(string messageId)
                            :base(messageId)
        {
        }

        public CmClientException(string messageId, params object[] param)
                            :base(messageId, param)
        {
        }

        public CmClientException(Exception innerException, 
                                 string messageId)
                          : 
                            base(innerException, messageId)
        {
        }

        public CmClientException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public CmClientException(
            Exception innerException,
            string messageId,
            params object[] param)
            : base(innerException, messageId, param)
        {
        }

        public override string Message
        {
            get
            {
                // Translation is tried first. A key with no matching enum member, or arguments
                // that don't fit the translated text, fall through to the default message instead
                // of letting an exception escape from Message.
                if (TryGetLocalizedMessage(KeyMessage, out string message)) {
                    return message;
                }

                if (!string.IsNullOrEmpty(mDefaultMessage))
                {
                    return mDefaultMessage;
                }

                return "An error occurred processing the request. No more information is available. Please check the logs to get more information.";
            }
        }

        /// <summary>
        /// The catch takes every exception type. Setting message to null on that path satisfies the
        /// out parameter, and the false result tells Message to use its fallbacks.
        /// </summary>
        bool TryGetLocalizedMessage(string keyMessage, out string message) {
            try {
                message = GetMessageForLegacyResxKey(keyMessage, GetExceptionArguments());

                return true;
            } catch {
                mLog.ErrorFormat("Failed to translate key {0} from exception", keyMessage);

                message = null;

                return false;
            }
        }

        static string GetMessageForLegacyResxKey(string keyMessage, object[] arguments)
        {
            ClientCommonLocalization.Name name = ClientCommonLocalization.ConvertLegacyResxKeyToName(keyMessage);

            // Null arguments use the overload that does no formatting, because passing null to
            // string.Format would throw. An empty array still goes through string.Format.
            if (arguments == null) {
                return ClientCommonLocalization.GetString(name);
            }

            return ClientCommonLocalization.GetString(name, arguments);
        }

        static ILog mLog = LogManager.GetLogger("CmClientException");
    }

    /// <summary>
    /// Its key converts to CannotUpdateWorkspaceContainsChanges, not to
    /// CannotUpdateWithPendingChanges.
    /// </summary>
    public class CannotUpdateWithPendingChangesException : CmClientException
    {
        public CannotUpdateWithPendingChangesException() :
            base("CANNOT_UPDATE_WORKSPACE_CONTAINS_CHANGES")
        {
        }
    }
}
