/*
 * Builds the human-readable text of web trigger notifications and the HTTP POST request that
 * delivers them. A per-trigger-type template table drives both the title and the description.
 * HumanReadableMessageToString joins the title, an optional link and the description. For sending,
 * BuildRequest creates the request, WriteDataToRequest writes the JSON body, and
 * BuildWebResponseException turns an error response body into an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

using Newtonsoft.Json;

using Codice.CM.Common;

namespace Codice.CM.Triggers
{
    internal static class BuildWebTriggerHttpRequest
    {
        /// <summary>
        /// In each template, {0} is the New/Next word, {1} the item name in backticks, {2} the
        /// branch and {3} the repository in backticks. Branch and repository become empty when
        /// missing. The flags append " created", " edited" or " deleted" to the title and choose
        /// the description shape. Trigger types that are not listed produce an empty title and no
        /// description.
        /// </summary>
        public static readonly Dictionary<EnumTriggerType, TriggersMessageDetails> MessageDetailsList =
            new Dictionary<EnumTriggerType, TriggersMessageDetails>
            {
                { EnumTriggerType.add, new TriggersMessageDetails {
                    Message = "{0} checkin and data upload to {2}" } },
                { EnumTriggerType.chattvalue, new TriggersMessageDetails {
                    Message = "Attribute {1} modified" } },
                { EnumTriggerType.checkin, new TriggersMessageDetails {
                    Message = "{0} checkin to {2}", NeedsCheckinSection = true } },
                { EnumTriggerType.clientcheckin, new TriggersMessageDetails {
                    Message = "{0} client-side checkin to {2}", NeedsCheckinSection = true } },
                { EnumTriggerType.clientcheckout, new TriggersMessageDetails {
                    Message = "Item {1} is checked out" } },
                { EnumTriggerType.merge, new TriggersMessageDetails {
                    Message = "{1} merged with {2}", NeedsCheckinSection = true } },
                { EnumTriggerType.mkatt, new TriggersMessageDetails {
                    Message = "{0} attribute {1}", IsCreated = true } },
                { EnumTriggerType.mkbranch, new TriggersMessageDetails {
                    Message = "{0} branch {2}", IsCreated = true } },
                { EnumTriggerType.mklabel, new TriggersMessageDetails {
                    Message = "{0} label {1}", NeedsCheckinSection = true, IsCreated = true } },
                { EnumTriggerType.mkrep, new TriggersMessageDetails {
                    Message = "{0} repository {1}", IsCreated = true } },
                { EnumTriggerType.mkreview, new TriggersMessageDetails {
                    Message = "{0} code review {1}", IsCreated = true } },
                { EnumTriggerType.mkworkspace, new TriggersMessageDetails {
                    Message = "{0} workspace {1}", NeedsCheckinSection = true, IsCreated = true } },
                { EnumTriggerType.replicationread, new TriggersMessageDetails {
                    Message = "Replication read operation on {3}" } },
                { EnumTriggerType.replicationwrite, new TriggersMessageDetails {
                    Message = "Replication write operation on {3}" } },
                { EnumTriggerType.editreview, new TriggersMessageDetails {
                    Message = "Review {1}", IsEdited = true } },
                { EnumTriggerType.rmattribute, new TriggersMessageDetails {
                    Message = "Attribute {1}", IsDeleted = true } },
                { EnumTriggerType.rmbranch, new TriggersMessageDetails {
                    Message = "Branch {2}", IsDeleted = true } },
                { EnumTriggerType.rmchangeset, new TriggersMessageDetails {
                    Message = "Changeset in {2}", IsDeleted = true } },
                { EnumTriggerType.rmlabel, new TriggersMessageDetails {
                    Message = "Label {1}", IsDeleted = true } },
                { EnumTriggerType.rmrep, new TriggersMessageDetails {
                    Message = "Repository {1}", IsDeleted = true } },
                { EnumTriggerType.security, new TriggersMessageDetails {
                    Message = "Permissions have been modified in repository {3}" } },
                { EnumTriggerType.setselector, new TriggersMessageDetails {
                    Message = "Selector from workspace {1} changed" } },
                { EnumTriggerType.update, new TriggersMessageDetails {
                    Message = "Workspace {1} updated" } },
            };

        /// <summary>
        /// HttpWebRequest.Timeout is in milliseconds, so this is five seconds.
        /// </summary>
        internal const int WEB_TRIGGER_TIMEOUT = 5000;

        const string NEW = "New";
        const string NEXT = "Next";

        public static string HumanReadableMessageToString(HumanReadableMessage humanReadableMessage)
        {
            // int.MaxValue as the limit means the title is never truncated here. "New" is used
            // after the action has happened and "Next" before it.
            string humanReadableMessageString = GetTitle(humanReadableMessage,
                humanReadableMessage.IsAfterAction ? NEW : NEXT, int.MaxValue);
            humanReadableMessageString += Environment.NewLine;

            // The link is only added once the action has taken place.
            if (humanReadableMessage.IsAfterAction &&
                !string.IsNullOrEmpty(humanReadableMessage.PlasticLink))
            {
                humanReadableMessageString += humanReadableMessage.PlasticLink;
                humanReadableMessageString += Environment.NewLine;
            }

            if (!MessageDetailsList.TryGetValue(humanReadableMessage.Action,
                    out TriggersMessageDetails selectedMessage))
            {
                // For an unknown action the result is just the empty title followed by a newline.
                return humanReadableMessageString;
            }

            humanReadableMessageString += GetDescription(humanReadableMessage, selectedMessage);

            return humanReadableMessageString;
        }

        public static string GetTitle(
            HumanReadableMessage humanReadableMessage,
            string newOrNextKey,
            int maxSize)
        {
            if (!MessageDetailsList.TryGetValue(humanReadableMessage.Action,
                    out TriggersMessageDetails selectedMessage))
                return string.Empty;

            // Every template gets all four arguments, so any placeholder from {0} to {3} is valid.
            // Example: checkin with "New", branch "main" gives "New checkin to `main`".
            string title = string.Format(selectedMessage.Message,
                newOrNextKey,
                string.Concat("`", humanReadableMessage.ItemName, "`"),
                !string.IsNullOrEmpty(humanReadableMessage.Branch) ?
                    string.Concat("`", humanReadableMessage.Branch, "`") : string.Empty,
                !string.IsNullOrEmpty(humanReadableMessage.Repository) ?
                    string.Concat("`", humanReadableMessage.Repository, "`") : string.Empty);

            if (selectedMessage.IsCreated)
                title += " created";

            if (selectedMessage.IsEdited)
                title += " edited";

            if (selectedMessage.IsDeleted)
                title += " deleted";

            // Attribute messages also say where the attribute was applied. Each part is added only
            // when its value is present, and the changeset part only when the changeset is zero or
            // more.
            if (humanReadableMessage.IsAttribute)
            {
                if (!string.IsNullOrEmpty(humanReadableMessage.Branch))
                    title += string.Format(" on branch `{0}`", humanReadableMessage.Branch);

                if (humanReadableMessage.Changeset >= 0)
                    title += string.Format(" on changeset `{0}`", humanReadableMessage.Changeset);

                if (!string.IsNullOrEmpty(humanReadableMessage.Label))
                    title += string.Format(" on label `{0}`", humanReadableMessage.Label);
            }

            // Example: with maxSize 10, "New branch `x` created" is cut to its first 10
            // characters.
            return TruncateHumanReadableMessage(title, maxSize);
        }

        public static string GetDescription(
            HumanReadableMessage humanReadableMessage,
            TriggersMessageDetails message)
        {
            string description = string.Empty;

            // Checkin-like actions describe the changeset number in backticks followed by the
            // comment, for example "`42` fixed build".
            if (message.NeedsCheckinSection)
            {
                description = string.Concat(
                    "`", humanReadableMessage.Changeset.ToString(), "` ",
                    humanReadableMessage.Comment);

                return description;
            }

            // Deletions have no description.
            if (message.IsDeleted)
                return description;

            // All other actions use the comment as it is, which may be null.
            description = humanReadableMessage.Comment;

            return description;
        }

        internal static HttpWebRequest BuildRequest(string endPointUri)
        {
            HttpWebRequest request = (HttpWebRequest)
                WebRequest.Create(new Uri(endPointUri));

            // The basic auth header is added before the other settings. It is taken only from
            // credentials embedded in the URI.
            AddBasicAuthenticationHeaderFromUri(request);

            request.Accept = "text/plain";
            request.ContentType = "application/json";
            request.Method = "POST";
            request.Timeout = WEB_TRIGGER_TIMEOUT;

            return request;
        }

        static void AddBasicAuthenticationHeaderFromUri(HttpWebRequest webrequest)
        {
            string userInfo = webrequest.RequestUri.UserInfo;

            // Credentials without a colon, for example a bare user name, are ignored and no header
            // is sent.
            if (string.IsNullOrEmpty(userInfo) || !userInfo.Contains(":"))
                return;

            // For example, user info "user:pw" becomes "Basic " followed by the Base64 of its
            // ISO-8859-1 bytes.
            string encodedUserInfo = Convert.ToBase64String(
                Encoding.GetEncoding("ISO-8859-1").GetBytes(userInfo));

            webrequest.Headers.Add("Authorization", "Basic " + encodedUserInfo);
        }

        internal static void WriteDataToRequest(HttpWebRequest request, string data)
        {
            // Disposing the writer flushes the body and closes the request stream, so this must be
            // done before the response is requested.
            using (StreamWriter streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write(data);
            }
        }

        internal static Exception BuildWebResponseException(WebResponse webResponse)
        {
            if (webResponse == null)
                return null;

            // The response is always disposed here, so the caller must not use it afterwards.
            using (WebResponse response = webResponse)
            {
                Stream stream = response.GetResponseStream();

                if (stream == null)
                    return null;

                using (StreamReader sr = new StreamReader(stream))
                {
                    // The exception message is the response body in full.
                    return new Exception(sr.ReadToEnd());
                }
            }
        }

        internal static string TruncateHumanReadableMessage(string humanReadableMessage, int maxSize)
        {
            if (humanReadableMessage == null)
                return string.Empty;

            if (humanReadableMessage.Length <= maxSize)
                return humanReadableMessage;

            // Text ending with a ``` code fence keeps the fence closed. Its first maxSize-20
            // characters are followed by a newline, "...", a newline and ```. The reserved 20
            // characters cover this tail. For example, with maxSize 100 the first 80 characters
            // are kept.
            if (humanReadableMessage.EndsWith("```"))
            {
                return String.Format("{0}{1}...{1}```",
                    humanReadableMessage.Substring(0, maxSize - 20),
                    Environment.NewLine);
            }

            // Plain text is cut at exactly maxSize characters, which can split a word or a
            // backtick pair.
            return humanReadableMessage.Substring(0, maxSize);
        }
    }
}
