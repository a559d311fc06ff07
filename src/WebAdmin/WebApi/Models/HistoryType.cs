/*
 * Enumerates four history entry kinds, implicitly numbered 0 to 3 in order.
 */
namespace WebAdmin.WebApi.Models
{
    public enum HistoryType
    {
        Added,
        Changed,
        Moved,
        Deleted,
    }
}
