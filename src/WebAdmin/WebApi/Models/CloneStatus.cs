/*
 * States of a clone: in progress, finished, cancelled or failed.
 */
namespace WebAdmin.WebApi.Models
{
    public enum CloneStatus
    {
        Cloning,
        Cloned,
        Cancelled,
        Error
    }
}
