/*
 * Returns an id already marked as a Slack ID unchanged; otherwise asks the cache to resolve it to
 * a user id.
 */
using System.Threading.Tasks;

namespace SlackPlug
{
    internal static class SlackUser
    {
        internal static async Task<string> GetId(SlackId recipient, SlackCache slackCache)
        {
            if (recipient.Attrs.IsSlackID)
                return recipient.Id;

            return await slackCache.GetUserId(recipient.Id);
        }
    }
}
