/*
 * Builds one mail from the text and the SMTP settings and sends it to the non-blank recipients,
 * awaiting the send; the subject is the text up to its first line break.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

namespace EmailPlug
{
    /// <summary>
    /// Sends the text as one mail to all the recipients. The first line of the text is the
    /// subject.
    /// </summary>
    internal static class EmailNotification
    {
        internal static async Task Notify(string text, List<string> recipients, Config config)
        {
            // A null or empty recipient list returns before any message or connection is created.
            if (recipients == null || recipients.Count == 0)
                return;

            using (MailMessage message = new MailMessage())
            using (SmtpClient client = new SmtpClient(config.SmtpServer, config.Port))
            {
                message.From = new MailAddress(config.Sender);

                foreach (string recipient in recipients)
                {
                    // Blank entries are skipped and the others trimmed before being added.
                    if (!string.IsNullOrWhiteSpace(recipient))
                        message.To.Add(recipient.Trim());
                }

                message.Subject = GetSubject(text);
                message.Body = text ?? string.Empty;

                client.EnableSsl = config.EnableSsl;

                // Credentials are set only when a user is configured; the password may then be
                // null.
                if (!string.IsNullOrEmpty(config.User))
                    client.Credentials = new NetworkCredential(config.User, config.Password);

                await client.SendMailAsync(message);
            }
        }

        static string GetSubject(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // Cuts at whichever line break comes first, so "Merged\r\nDetails" gives the subject
            // "Merged"; text with no break becomes the whole subject.
            int end = text.IndexOfAny(new[] { '\r', '\n' });
            return end < 0 ? text : text.Substring(0, end);
        }
    }
}
