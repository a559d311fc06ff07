/*
 * A report row is a status plus a list of fields. Each field carries full text, display text,
 * severity and an optional link, which the field helper renders.
 */
using System.Collections.Generic;

namespace WebAdmin.DevOps.Models
{
    public class MergeReportField
    {
        public MergeReportFieldSeverity Severity { get; set; }
        public string Text { get; set; }
        public string DisplayText { get; set; }
        public string Url { get; set; }
    }

    public class MergeReportLineModel
    {
        public MergeReportLineStatus Status { get; set; }
        public List<MergeReportField> Fields { get; set; }
    }
}
