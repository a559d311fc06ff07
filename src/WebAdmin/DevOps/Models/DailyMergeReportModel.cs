/*
 * Holds a daily merge report: labels and counts for a graph, plus the rows of the report.
 */
using System.Collections.Generic;

namespace WebAdmin.DevOps.Models
{
    public class DailyMergeReportGraphModel
    {
        public List<string> WeekDays { get; set; }
        public List<int> Merges { get; set; }
    }

    public class DailyMergeReportModel
    {
        public DailyMergeReportGraphModel GraphModel { get; set; }
        public List<MergeReportLineModel> ReportLines { get; set; }
    }
}
