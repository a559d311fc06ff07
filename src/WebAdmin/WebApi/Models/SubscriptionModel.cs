/*
 * Subscription enums, and a record wrapping a subscription type whose Type is written as its enum
 * name rather than a number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace WebAdmin.WebApi.Models
{
    public record SubscriptionModel(
        [property: JsonConverter(typeof(StringEnumConverter))] SubscriptionTypeEnum Type);

    public enum SubscriptionObjectType
    {
        Review = 0x12,
    }

    public enum SubscriptionReasonEnum
    {
        UserIsUnsubscribed = 0,

        UserCommentedInReview = 16,

        UserMentionedInReview = 17,

        UserIsReviewer = 18,

        UserIsOwner = 128,

        UserSubscribedManually = 255
    }

    /// <summary>
    /// All sets every bit of the byte, so it includes Reviews, and None means no bits set.
    /// </summary>
    [Flags]
    public enum SubscriptionTypeEnum : byte
    {
        All = 255,
        None = 0,
        Reviews = 1,
    }
}
