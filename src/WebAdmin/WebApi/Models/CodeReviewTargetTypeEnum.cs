/*
 * Byte-backed code review targets with explicit values. No naming strategy is set, so they
 * serialize by the member name as written, such as "Changeset".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WebAdmin.WebApi.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CodeReviewTargetTypeEnum : byte
    {
        Branch = 1,
        Changeset = 15,
        Label = 8,
        Revision = 3,
        Item = 2
    }
}
