/*
 * Lists the apply or apply-and-restart choices for editing a custom mergebot type.
 */
namespace WebAdmin.DevOps.Models
{
    public enum EditCustomMergebotTypeCommand
    {
        Apply,
        ApplyAndRestart
    }
}
