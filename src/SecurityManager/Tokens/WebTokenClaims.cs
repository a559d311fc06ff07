/*
 * Defines claim-name constants for user id, SEID, organization, repository name, revision id and
 * operation type.
 */
namespace SecurityManager.Tokens
{
    internal static class WebTokenClaims
    {
        internal const string USER_ID_CLAIM = "id";
        internal const string SEID_CLAIM = "seid";
        internal const string ORGANIZATION_CLAIM = "organization";
        internal const string REPO_NAME_CLAIM = "repoName";
        internal const string REVISION_ID_CLAIM = "revisionId";
        internal const string OPERATION_TYPE_CLAIM = "operation";
        /// <summary>
        /// Unlike the constants above, these two lack the CLAIM suffix and name the download and
        /// upload operations.
        /// </summary>
        internal const string OPERATION_DOWNLOAD = "download";
        internal const string OPERATION_UPLOAD = "upload";
    }
}
