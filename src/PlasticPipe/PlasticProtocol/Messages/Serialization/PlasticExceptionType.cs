/*
 * Gives each exception kind a fixed one-byte number, from 0 for CmException up to 22, with no gaps
 * or repeats.
 */
namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    /// <summary>
    /// Every member has an explicit value, so adding or reordering members leaves existing numbers
    /// unchanged; a new member needs an unused number such as 23, and the byte base type caps the
    /// range at 255.
    /// </summary>
    internal enum PlasticExceptionType : byte
    {
        CmException = 0,
        CmSecurityException = 1,
        CmBeforeTriggerException = 2,
        CmAfterTriggerException = 3,
        CmItemLoadedTwiceOnTreeException = 4,
        CmRevisionLoadedTwiceOnTreeException = 5,
        CmSecurityAclException = 6,
        CmPathSecurityException = 7,
        CmAuthenticationException = 8,
        CmAuthenticationMismatchException = 9,
        CmMergeNeededException = 10,
        CmUserUnknownException = 11,
        CmInvalidPasswordException = 12,
        CmConflictCannotBeResolvedException = 13,
        CmServerCertificateException = 14,
        MethodVersionNotSupportedException = 15,
        MethodNotFoundException = 16,
        CallContextChangeVersionNotSupportedException = 17,
        CmCallContextMessageVersionNotSupportedException = 18,
        CmTokenExpiredException = 19,
        CmOidcStateAuthenticationPendingException = 20,
        CmSamlStateAuthenticationPendingException = 21,
        CmOrganizationMigratedException = 22
    }
}
