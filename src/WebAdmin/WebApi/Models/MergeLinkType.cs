/*
 * Defines merge link kinds with fixed numeric values, exchanged in JSON as camelCase strings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Converters;

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// The converter writes names such as "intervalCherrypick" instead of the numbers 0 to 4.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum MergeLinkType
    {
        Merge = 0,
        Cherrypicking = 1,
        IntervalCherrypick = 2,
        CherrypickSubtractive = 3,
        IntervalCherrypickSubtractive = 4
    }
}
