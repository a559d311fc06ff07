/*
 * Rights as single-bit flags in an int, combined with OR and tested with AND. Each named right
 * owns one bit between 0 and 30, and NO_PERMISSIONS is zero. ALL_PERMISSIONS is a fixed hex
 * literal rather than an OR of the members, so a right added to this enum does not join it
 * automatically. Because every member is a const, sets built from these values elsewhere, such as
 * the cloud workspace sets, keep the numbers they were compiled with.
 */
using System;

namespace Codice.CM.Common
{
    [Flags]
    [CompatibilityGuidAttribute("a37a0d82-acd0-470b-8db0-2fd181b792dc")]
    public enum Permissions : int
    {
        chgperm      = 1<<0,
        view            = 1<<1,
        rm              = 1<<2,
        read            = 1<<3,
        chgowner        = 1<<4,
        rename          = 1<<5,
        mkrepository    = 1<<6,
        change          = 1<<7,
        add             = 1<<8,
        mktoplevelbranch = 1<<9,
        mktrigger        = 1<<10,
        rmchangeset      = 1<<11,
        mkattr           = 1<<12,
        mklabel          = 1<<13,
        replicateread    = 1<<14,
        rmrepository     = 1<<15,
        replicatewrite   = 1<<16,
        move             = 1<<17,
        rmtrigger        = 1<<18,
        rmattr           = 1<<19,
        rmlabel          = 1<<20,
        ci               = 1<<21,
        applylabel       = 1<<22,
        mergefrom        = 1<<23,
        mkchildbranch    = 1<<24,
        advancedquery    = 1<<25,
        applyattr        = 1<<26,
        /// <summary>
        /// Bit 27 has no member, and changecomment, configlocks and purge take bits 28 to 30, the
        /// highest bits below the int sign bit.
        /// </summary>
        changecomment    = 1<<28,
        configlocks      = 1<<29,
        purge            = 1<<30,

        //SPECIAL PERMISSIONS
        NO_PERMISSIONS          = 0x00000000,
        ALL_PERMISSIONS            = 0x35FFFFFF,
    }
}
