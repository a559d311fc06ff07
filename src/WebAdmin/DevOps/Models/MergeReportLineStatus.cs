/*
 * Lists merge report line outcomes; Ok is the default value 0.
 */
namespace WebAdmin.DevOps.Models
{
    public enum MergeReportLineStatus
    {
        Ok,
        Failed
    }
}
