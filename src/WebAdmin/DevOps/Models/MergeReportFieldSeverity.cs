/*
 * Lists merge report field severities; None is the default value 0.
 */
namespace WebAdmin.DevOps.Models
{
    public enum MergeReportFieldSeverity
    {
        None,
        Success,
        Danger
    }
}
