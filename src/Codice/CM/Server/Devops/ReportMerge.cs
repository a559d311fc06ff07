using Codice.CM.Common;

using WebAdmin.WebApi.Controllers.Devops;
using WebAdmin.WebApi.Controllers.Devops.Data.Mergebots;

namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// Implementation of <see cref="IReportMerge"/> interface.
    /// </summary>
    /// <remarks>
    /// This implementation saves json reports to the specific path
    /// where the merge reports are located, in other words,
    /// <see cref="MergeReportsStorage"/> path.
    /// </remarks>
    internal class ReportMerge : IReportMerge
    {
        /// <summary>
        /// Creates a new instance of the <see cref="ReportMerge"/>.
        /// </summary>
        internal ReportMerge(uint orgId)
        {
            // The organization is fixed at construction and applies to every report saved through
            // this instance.
            mOrgId = orgId;
        }

        void IReportMerge.Report(string mergebotName, MergeReport mergeReport)
        {
            // A report without a timestamp is filed under the current UTC time, so its path
            // depends on when Report is called.
            string path = MergeReportsStorage.GetFilePath(mOrgId, mergebotName, mergeReport.Timestamp ?? System.DateTime.UtcNow);
            MergeReportsStorage.SaveMergeReport(mergeReport, path);
        }

        readonly uint mOrgId;
    }
}
