using System;
using System.Collections.Generic;
using System.Linq;

namespace WebAdmin.Controllers
{
    /// <summary>
    /// A checkin refers to uploaded data that is missing or incomplete. The message names every
    /// missing file and segment, so the client can upload them all before retrying.
    /// </summary>
    public class MissingDataException : Exception
    {
        public MissingDataException(List<MissingData> missingData)
            : base(BuildMessage(missingData))
        {
            MissingData = missingData;
        }

        public List<MissingData> MissingData { get; }

        static string BuildMessage(List<MissingData> missingData)
        {
            return "The following uploaded data is missing: " + string.Join(", ",
                missingData.Select(data => data.Segment.HasValue
                    ? string.Format("{0} (segment {1})", data.DataId, data.Segment.Value)
                    : data.DataId.ToString()));
        }
    }
}
