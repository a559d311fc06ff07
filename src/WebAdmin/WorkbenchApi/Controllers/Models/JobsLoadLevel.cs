/*
 * Three job load levels, implicitly 0 to 2; Normal is the default.
 */
namespace WebAdmin.WorkbenchApi.Controllers.Models
{
    public enum JobsLoadLevel
    {
        Normal,
        Busy,
        Heavy
    }
}
