/*
 * Declares two enums. OSVersion gets implicit values zero through fifteen from declaration order.
 * EventName is stored as a short and gives every member an explicit number, so the order in the
 * source has no effect on any value.
 */
namespace Codice.Utils
{
    /// <summary>
    /// Each value comes from the member's position, so inserting or reordering a member shifts
    /// every value after it.
    /// </summary>
    public enum OSVersion
    {
        Win32s,
        Win95,
        Win98,
        WinME,
        WinNT351,
        WinNT4,
        Win2000,
        WinXP,
        Win2003,
        WinXPx64,
        WinCE,
        Vista,
        Win2008,
        Win2008R2,
        Win7,
        Win8
    }
}

namespace CodiceApp.EventTracking.Plastic
{
    /// <summary>
    /// Numbers are not in declaration order: 15 through 28 follow 34. A new member needs a number
    /// no other member has, because a reused number silently aliases an existing name.
    /// </summary>
    public enum EventName : short
    {
        PlasticUnknown = 0,
        PlasticSignUp = 1,
        PlasticUserActivate = 2,
        PlasticLogin = 3,
        PlasticLogout = 4,
        PlasticUnityGetInstaller = 5,
        PlasticDownloadStart = 6,
        PlasticLicensePurchase = 7,
        PlasticLicensePay = 8,
        PlasticPendingEcheckPurchase = 9,
        PlasticTrialGenerate = 10,
        PlasticCloudUse = 11,
        PlasticLicenseCancel = 12,
        PlasticContentDownload = 13,
        PlasticLicenseCancelInvalidate = 14,
        PlasticDashboardRedirect = 29,
        PlasticCloudEditionPurchase = 33,
        PlasticArchive = 34,
        PlasticTextFileDiff = 15,
        PlasticSemanticFileDiff = 16,
        PlasticImageDiff = 17,
        PlasticBinaryFileDiff = 18,
        PlasticSemanticMultifileDiff = 19,
        PlasticTextFileConflict = 20,
        PlasticBinaryFileConflict = 21,
        PlasticSemanticFileConflict = 22,
        PlasticDirectoryConflict = 23,
        PlasticConfigureIssueTracker = 24,
        PlasticCheckin = 25,
        PlasticCreateCodeReview = 26,
        PlasticDeleteChangeset = 27,
        PlasticWelcomeToolSelection = 28,
        PlasticContactSupport = 30,
        PlasticPing = 31,
        PlasticFeatureUse = 32,
        /// <summary>
        /// The highest value, and it sits well inside the short range.
        /// </summary>
        PlasticException = 46
    }
}
