/*
 * Camel-cased JSON view of a job's state. Any property that is null is left out of the output, so
 * unset values such as StartedAtUtc, CompletedAtUtc, Result, ResultStatusCode or Error do not
 * appear at all.
 */
using System;
using Codice.CM.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models.Responses
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class JobModel
    {
        public Guid JobId { get; set; }

        /// <summary>
        /// Status is written as a camel-case string, not as a number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
        public JobStatus Status { get; set; }
        public string StatusUrl { get; set; }
        public string OperationType { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime? StartedAtUtc { get; set; }
        public DateTime? CompletedAtUtc { get; set; }

        public object Result { get; set; }
        public int? ResultStatusCode { get; set; }
        public string Error { get; set; }
    }
}
