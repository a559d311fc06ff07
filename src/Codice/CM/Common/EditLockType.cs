/*
 * Six byte-backed lock edit kinds, numbered from zero in declared order, so reordering changes
 * their numbers.
 */
namespace Codice.CM.Common
{
    public enum EditLockType : byte
    {
        UnlockLegacy,
        Checkin,
        Undo,
        UpdateLockedRevision,
        Release,
        Remove,
    }
}
