/*
 * Error code strings for API responses; each value equals its constant's name, grouped into
 * general, organization, group, trigger and organization-move codes.
 */
#nullable enable

namespace WebAdmin.CloudApi.Models.Responses
{
    internal static class ErrorCodes
    {
        /// <summary>
        /// Constants are substituted into calling code at compile time, so changing a string
        /// changes the code value at every use after rebuilding.
        /// </summary>
        internal const string ClientError = "ClientError";
        internal const string ApiError = "ApiError";
        internal const string Unauthorized = "Unauthorized";
        internal const string InvalidCredentials = "InvalidCredentials";
        internal const string Forbidden = "Forbidden";
        internal const string InvalidInput = "InvalidInput";
        internal const string OrganizationNotFound = "OrganizationNotFound";
        internal const string OrganizationNotEnabled = "OrganizationNotEnabled";
        internal const string OrganizationAlreadyExists = "OrganizationAlreadyExists";
        internal const string OrganizationInReadOnlyMode = "OrganizationInReadOnlyMode";
        internal const string ExceededSignupAttempt = "ExceededSignupAttempt";
        internal const string UserAlreadyExists = "UserAlreadyExists";
        internal const string InvalidPassword = "InvalidPassword";

        /// <summary>
        /// Declaring these public grants no wider access than internal, because the enclosing class
        /// is internal.
        /// </summary>
        public const string GroupNotFound = "GroupNotFound";
        public const string GroupAlreadyExists = "GroupAlreadyExists";

        public const string TriggerNameAndTypeAlreadyExists = "TriggerNameAndTypeAlreadyExists";
        public const string TriggerPathAndFilterAlreadyExists = "TriggerPathAndFilterAlreadyExists";
        public const string TriggerNotFound = "TriggerNotFound";

        /// <summary>
        /// These four cover organization move conditions: node mismatch, progress, sync state and a
        /// duplicate queue entry.
        /// </summary>
        public const string DestinationNodeMismatch = "DestinationNodeMismatch";
        public const string OrganizationNotInProgress = "OrganizationNotInProgress";
        public const string OrganizationNotSynced = "OrganizationNotSynced";
        public const string OrganizationAlreadyInQueue = "OrganizationAlreadyInQueue";
    }
}
