/*
 * Kind of merge stored in a byte; Merge is zero, the default.
 */
namespace PlasticPipe5.Codice.CM.Common
{
    public enum MergeType : byte
    {
        Merge = 0,
        Cherrypicking = 1,
        IntervalCherrypick = 2,
        CherrypickSubtractive = 3,
        IntervalCherrypickSubtractive = 4
    }
}
