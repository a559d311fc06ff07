/*
 * Permission bit flags: each named right takes its own bit, from 0x1 up to 0x10000000, so rights
 * combine with | and are tested by masking, and NO_PERMISSIONS is the empty set.
 */
using System;

namespace PlasticPipe5.Codice.CM.Common
{
    /// <summary>
    /// Flags defining permissions used in Plastic.
    /// </summary>
    [Flags]
    public enum Permissions
    {
        chgperm = 0x0000001,
        view = 0x0000002,
        rm = 0x0000004,
        read = 0x0000008,
        chgowner = 0x0000010,
        rename = 0x0000020,
        mkrepository = 0x0000040,
        change = 0x0000080,
        add = 0x0000100,
        mktoplevelbranch = 0x0000200,
        mktrigger = 0x0000400,
        rmchangeset = 0x0000800,
        mkattr = 0x0001000,
        mklabel = 0x0002000,
        replicateread = 0x0004000,
        rmrepository = 0x0008000,
        replicatewrite = 0x0010000,
        move = 0x0020000,
        rmtrigger = 0x0040000,
        rmattr = 0x0080000,
        rmlabel = 0x0100000,
        ci = 0x0200000,
        applylabel = 0x0400000,
        mergefrom = 0x0800000,
        mkchildbranch = 0x1000000,
        advancedquery = 0x2000000,
        applyattr = 0x4000000,
        obliterate = 0x8000000,
        changecomment = 0x10000000,

        NO_PERMISSIONS = 0,
        /// <summary>
        /// Built with + rather than |, which gives the same value only because every term is a
        /// distinct bit listed once; it covers 27 of the 29 rights, leaving out advancedquery and
        /// obliterate.
        /// </summary>
        ALL_PERMISSIONS = view + read + change + mkrepository +
                      chgperm + rename + chgowner + rm + ci +
                      add + move + applylabel + applyattr + mergefrom +
                      mktoplevelbranch + mkchildbranch + mktrigger + rmchangeset +
                      mkattr + mklabel + replicateread + replicatewrite + rmrepository +
                      rmtrigger + rmattr + rmlabel + changecomment
    };
}
