/*
 * Two version control kinds; Uvcs is 0 and so the default.
 */
namespace WebAdmin.WorkbenchApi.Controllers.Models
{
    public enum VcsType
    {
        Uvcs,
        Git
    }
}
