/*
 * Reasons for read-only mode, stored as int: None is 0, Migration 1, UgoQuotaExceeded 2.
 */
namespace Codice.CM.Server.ReadOnly
{
    public enum ReadonlyReason : int
    {
        None = 0,
        Migration,
        UgoQuotaExceeded,
    }
}
