/*
 * Lists mergebot run states; Running is the default value 0.
 */
namespace WebAdmin.DevOps.Models
{
    public enum MergebotStatus
    {
        Running,
        Stopped
    }
}
