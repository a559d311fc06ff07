/*
 * Immutable record for one user's or group's subscription to an object; the object type is
 * serialized as its enum name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WebAdmin.WebApi.Models
{
    public record ObjectSubscriptionModel(
        string User,
        bool? IsGroup,
        string[] GroupMembers,
        [property: JsonConverter(typeof(StringEnumConverter))] SubscriptionObjectType ObjectType,
        long ObjectId,
        SubscriptionReasonEnum Reason);
}
