/*
 * Checks that every address in an email web trigger payload parses as a MailAddress and reports
 * the ones that do not in a single error message.
 */
using System;
using System.Linq;
using System.Net.Mail;

using Codice.CM.Common;

namespace Codice.CM.Triggers
{
    public static class ValidateEmailWebtrigger
    {
        public static bool FromPayload(string payload, out string errorMessage)
        {
            string[] emails = EmailWebTriggerClient.GetEmailsFromPayload(payload);

            return TryValidateEmailWebtriggerEmailList(emails, out errorMessage);
        }

        static bool TryValidateEmailWebtriggerEmailList(string[] emails, out string errorMessage)
        {
            // Each entry is checked, so the message lists every invalid address, joined by ", ".
            var invalidEmails = emails.Where(email => IsInvalidEmail(email)).ToList();

            if (!invalidEmails.Any())
            {
                errorMessage = string.Empty;
                return true;
            }

            errorMessage = $"Invalid email(s): {
                string.Join(", ", invalidEmails)}";
            return false;
        }

        /// <summary>
        /// Only FormatException counts as invalid. A null or empty entry makes MailAddress throw a
        /// different exception, which leaves this method.
        /// </summary>
        static bool IsInvalidEmail(string email)
        {
            try
            {
                MailAddress testAddress = new MailAddress(email);
                return false;
            }
            catch (FormatException)
            {
                return true;
            }
        }
    }
}
