/*
 * Four conflict outcomes numbered 0 to 3, from already applied to unsolvable.
 */
namespace Codice.CM.Common.Checkin.Partial
{
    public enum ConflictSeverity
    {
        AlreadyApplied = 0,
        Warning = 1,
        SolvableConflict = 2,
        UnsolvableConflict = 3
    }
}
