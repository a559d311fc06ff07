/*
 * Repository states stored in a byte, with explicit values Active 0, Moved 1, Deleted 2, so
 * reordering members leaves them unchanged.
 */
namespace Codice.CM.Server.Usage
{
    public enum RepositoryUsageStatus : byte
    {
        Active = 0,
        Moved = 1,
        Deleted = 2,
    }
}
