/*
 * Byte reasons for which a user is subscribed to an object. The values are sparse (0, 16 to 18,
 * 128, 255) and are not declared as flags.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable()]
    [CompatibilityGuidAttribute("e7ff18db-db07-44f9-a0da-68e42f2a6071")]
    public enum ObjectSubscriptionReason : byte
    {
        UserIsUnsubscribed = 0,
        UserCommentedInReview = 16,
        UserMentionedInReview = 17,
        UserIsReviewer = 18,
        UserIsOwner = 128,
        UserSubscribedManually = 255,
    }
}
