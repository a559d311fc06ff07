/*
 * Lists the merge kinds, with the cherry-pick variants split into single or interval and additive
 * or subtractive.
 */
namespace Codice.CM.Common
{
    public enum MergeType : byte
    {
        Merge,
        Cherrypicking,
        IntervalCherrypick,
        CherrypickSubtractive,
        IntervalCherrypickSubtractive,
    }
}
