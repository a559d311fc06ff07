/*
 * Copies bot_user from the old JSON configuration into the new one only when the new one lacks it
 * and the old one has it; otherwise nothing changes.
 */
using Newtonsoft.Json.Linq;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    static class KeepBotUserFromOldConfigForTrunkBot
    {
        internal static void Keep(JObject newConfig, string oldConfigString)
        {
            if (newConfig == null || string.IsNullOrEmpty(oldConfigString))
                return;

            if (newConfig["bot_user"] != null)
                return;

            // JObject.Parse throws on old text that is not a JSON object, and that exception
            // reaches the caller.
            JObject oldConfig = JObject.Parse(oldConfigString);

            if (oldConfig["bot_user"] == null)
                return;

            newConfig["bot_user"] = oldConfig["bot_user"];
        }
    }
}
