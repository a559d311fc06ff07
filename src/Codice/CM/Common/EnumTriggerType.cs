/*
 * Names trigger kinds by operation. Only add has an explicit value, 0, and each later member is
 * one more than the one before it, so checkin is 1 and editdiff is 28. Inserting or reordering a
 * member shifts every value after it.
 */
namespace Codice.CM.Common
{
    [CompatibilityGuidAttribute("126a075f-6d81-4008-8810-d721c00785ca")]
    public enum EnumTriggerType
    {
        add=0,
        checkin,
        mkworkspace,
        setselector,
        merge,
        mkrep,
        rmrep,
        mkbranch,
        mklabel,
        mkatt,
        mkreview,
        editreview,
        update,
        clientcheckout,
        clientcheckin,
        security,
        replicationread,
        replicationwrite,
        chattvalue,
        rmchangeset,
        rmbranch,
        rmlabel,
        rmattribute,
        mvbranch,
        checkout,
        uncheckout,
        editplastic,
        editmerge,
        editdiff
    }
}
