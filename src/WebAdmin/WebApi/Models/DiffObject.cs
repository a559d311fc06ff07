/*
 * Enumerates three diff object kinds, numbered 0 to 2 by declaration order.
 */
namespace WebAdmin.WebApi.Models
{
    public enum DiffObject
    {
        Branch,
        Label,
        Changeset
    }
}
