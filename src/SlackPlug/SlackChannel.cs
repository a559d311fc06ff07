/*
 * Returns an id already marked as a Slack ID unchanged; otherwise asks the cache to resolve it to
 * a channel id.
 */
using System.Threading.Tasks;

namespace SlackPlug
{
    internal static class SlackChannel
    {
        internal static async Task<string> GetId(SlackId slackId, SlackCache cache)
        {
            if (slackId.Attrs.IsSlackID)
                return slackId.Id;

            return await cache.GetChannelId(slackId.Id);
        }
    }
}
