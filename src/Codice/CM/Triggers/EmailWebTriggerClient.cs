using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;

using Codice.CM.Common;

namespace Codice.CM.Triggers
{
    /// <summary>
    /// Email web trigger: the payload is the list of recipients ("a@x.com, b@y.com"), and the
    /// trigger's message is mailed to them through the machine's SMTP relay. The first line of
    /// the message is the subject. Mail does not go over HTTP, so the shared HttpClient the other
    /// web trigger clients get is not used here.
    /// </summary>
    internal class EmailWebTriggerClient : IWebTriggerClient
    {
        internal EmailWebTriggerClient(HttpClient httpClient, TimeSpan timeout)
        {
            mTimeout = timeout;
        }

        /// <summary>
        /// Recipients are separated by commas, semicolons or blanks; empty entries are dropped.
        /// </summary>
        internal static string[] GetEmailsFromPayload(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
                return Array.Empty<string>();

            return payload
                .Split(EMAIL_SEPARATORS, StringSplitOptions.RemoveEmptyEntries)
                .Select(email => email.Trim())
                .Where(email => email.Length > 0)
                .ToArray();
        }

        void IWebTriggerClient.ExecuteTrigger(
            string uri,
            Dictionary<string, string> environmentVariables,
            Dictionary<string, string> plasticVariables,
            object rawInput,
            List<string> inputLines,
            HumanReadableMessage humanReadableMessage)
        {
            string[] recipients = GetEmailsFromPayload(uri);
            if (recipients.Length == 0)
                return;

            string text = FormatWebTriggerMessage.HumanReadableMessageToString(humanReadableMessage);

            using (MailMessage message = new MailMessage())
            using (SmtpClient client = new SmtpClient(SMTP_RELAY_HOST))
            {
                message.From = new MailAddress(SENDER_USER + "@" + CmEnvironment.MachineName);

                foreach (string recipient in recipients)
                    message.To.Add(recipient);

                message.Subject = GetSubject(text);
                message.Body = text;

                client.Timeout = (int)mTimeout.TotalMilliseconds;
                client.Send(message);
            }
        }

        static string GetSubject(string text)
        {
            int end = text.IndexOfAny(new char[] { '\r', '\n' });
            return end < 0 ? text : text.Substring(0, end);
        }

        readonly TimeSpan mTimeout;

        const string SMTP_RELAY_HOST = "localhost";
        const string SENDER_USER = "noreply";

        static readonly char[] EMAIL_SEPARATORS = new char[] { ',', ';', ' ', '\t', '\r', '\n' };
    }
}
