/*
 * Resolves Slack channel and user names to ids by keeping two case-insensitive name-to-id maps,
 * filled from Slack list calls made through SlackNotification.ListAsync. GetChannelId and
 * GetUserId share one lookup path. A name already in the map returns at once. A miss runs the
 * matching loader, merges its result into the map and looks again, and throws when the name is
 * still unknown. Each map is its own lock, held only around reads and merges and never across a
 * Slack call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

namespace SlackPlug
{
    /// <summary>
    /// Turns channel and user names into Slack ids. The lists are read from the Web API the
    /// first time a name is asked for, and read again once when a name is not in them. Lookups
    /// run inside the caller's slot of the plug throttle, so they don't wait on it again.
    /// </summary>
    internal class SlackCache
    {
        internal SlackCache(string slackToken, SemaphoreSlim plugOperationsThrottle)
        {
            mSlackToken = slackToken;
        }

        internal async Task<string> GetChannelId(string channelName)
        {
            return await GetId(mChannels, channelName, LoadChannels);
        }

        internal async Task<string> GetUserId(string userName)
        {
            return await GetId(mUsers, userName, LoadUsers);
        }

        async Task<string> GetId(
            Dictionary<string, string> ids,
            string name,
            Func<Task<Dictionary<string, string>>> load)
        {
            string id;
            lock (ids)
            {
                if (ids.TryGetValue(name, out id))
                    return id;
            }

            // The lock is released before this await, so two callers that miss at the same time
            // may both load; the later merge then overwrites keys already present.
            Dictionary<string, string> loaded = await load();

            lock (ids)
            {
                // Merging rather than replacing keeps names already known even when a newer list
                // no longer holds them.
                foreach (KeyValuePair<string, string> pair in loaded)
                    ids[pair.Key] = pair.Value;

                if (ids.TryGetValue(name, out id))
                    return id;
            }

            throw new Exception(string.Format("Slack has no channel or user '{0}'.", name));
        }

        async Task<Dictionary<string, string>> LoadChannels()
        {
            Dictionary<string, string> result =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (JObject channel in await SlackNotification.ListAsync(
                "conversations.list?types=public_channel,private_channel&limit=200",
                "channels", mSlackToken))
            {
                AddName(result, (string)channel["name"], (string)channel["id"]);
            }

            return result;
        }

        async Task<Dictionary<string, string>> LoadUsers()
        {
            Dictionary<string, string> result =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (JObject user in await SlackNotification.ListAsync(
                "users.list?limit=200", "members", mSlackToken))
            {
                string id = (string)user["id"];
                // The login, real name, display name and email all map to the same id, so a user
                // lookup matches any of them, ignoring case.
                AddName(result, (string)user["name"], id);
                AddName(result, (string)user["real_name"], id);
                AddName(result, (string)user["profile"]?["display_name"], id);
                AddName(result, (string)user["profile"]?["email"], id);
            }

            return result;
        }

        static void AddName(Dictionary<string, string> ids, string name, string id)
        {
            // The first id stored under a name wins. If a user's real name equals an earlier
            // user's login, the name stays with the earlier user. Empty names and empty ids are
            // skipped.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(id) || ids.ContainsKey(name))
                return;

            ids[name] = id;
        }

        readonly string mSlackToken;
        readonly Dictionary<string, string> mChannels =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> mUsers =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
