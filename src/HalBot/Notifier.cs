using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using Codice.CM.Server.Devops;
using Codice.LogWrapper;

using HalBot.Configuration;

namespace HalBot
{
    /// <summary>
    /// Sends a message through the configured notifier plug, to its fixed recipients and to the
    /// user given: the address the user's profile holds under the configured field, or the user
    /// name when the profile has none. A failed notification is logged, never thrown.
    /// </summary>
    internal static class Notifier
    {
        internal static async Task Message(
            INotifierPlugService notifier,
            IGetUserProfile userProfile,
            string user,
            string message,
            HalBotConfiguration.Notifier config)
        {
            if (config == null || string.IsNullOrEmpty(config.Name))
                return;

            try
            {
                List<string> recipients = new List<string>();

                if (config.FixedRecipients != null)
                    recipients.AddRange(config.FixedRecipients);

                string userRecipient = GetUserRecipient(userProfile, user, config.UserProfileField);
                if (!string.IsNullOrEmpty(userRecipient) && !recipients.Contains(userRecipient))
                    recipients.Add(userRecipient);

                if (recipients.Count == 0)
                    return;

                await notifier.NotifyMessage(config.Name, message, recipients);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Unable to notify through {0}: {1}", config.Name, e.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, e.StackTrace);
            }
        }

        static string GetUserRecipient(
            IGetUserProfile userProfile, string user, string userProfileField)
        {
            if (string.IsNullOrEmpty(user))
                return null;

            if (string.IsNullOrEmpty(userProfileField))
                return user;

            JObject profile = userProfile.GetUserProfile(user);

            string value = ParseUserProfile.GetFieldFromProfile(
                profile, userProfileField.Split('.'));

            return string.IsNullOrEmpty(value) ? user : value;
        }

        static readonly ILog mLog = LogManager.GetLogger("HalBot-Notifier");
    }
}
