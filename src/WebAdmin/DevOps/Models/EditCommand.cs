/*
 * Lists the two edit commands: apply only, or apply and restart.
 */
namespace WebAdmin.DevOps.Models
{
    public enum EditCommand
    {
        Apply,
        ApplyAndRestart
    }
}
