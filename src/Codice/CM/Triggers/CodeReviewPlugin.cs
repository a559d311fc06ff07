/*
 * Builds the plain-text notification for a web trigger and encrypts web trigger secret strings. A
 * per-action template table drives the text. GetTitle fills the template, adds state suffixes and
 * optional attribute context, then truncates. GetDescription picks changeset-plus-comment,
 * nothing, or the comment. HumanReadableMessageToString joins title, optional link and
 * description. Encryption skips empty or already-prefixed text; otherwise it UTF-8 encodes into
 * pooled buffers, lays out nonce, ciphertext and tag with AES-GCM, and returns a prefix plus
 * Base64, returning both buffers in finally blocks.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils.Buffers;


namespace Codice.CM.Triggers
{
    internal static class FormatWebTriggerMessage  
    {
        /// <summary>
        /// Template placeholders are {0} the New/Next word, {1} the item name in backticks, {2} the
        /// branch in backticks or empty, and {3} the repository in backticks or empty. The flags
        /// add title suffixes and choose the description. An action missing from this table gets an
        /// empty title and no description.
        /// </summary>
        public static readonly Dictionary<EnumTriggerType, TriggersMessageDetails> MessageDetailsList =
            new Dictionary<EnumTriggerType, TriggersMessageDetails>
            {
                { EnumTriggerType.checkin, new TriggersMessageDetails() { Message = "{0} checkin to {2}", NeedsCheckinSection = true } },
                { EnumTriggerType.mkrep, new TriggersMessageDetails() { Message = "{0} repository {1}", IsCreated = true } },
                { EnumTriggerType.rmrep, new TriggersMessageDetails() { Message = "Repository {1}", IsDeleted = true } },
                { EnumTriggerType.mklabel, new TriggersMessageDetails() { Message = "{0} label {1}", NeedsCheckinSection = true, IsCreated = true } },
                { EnumTriggerType.rmlabel, new TriggersMessageDetails() { Message = "Label {1}", IsDeleted = true } },
                { EnumTriggerType.mkbranch, new TriggersMessageDetails() { Message = "{0} branch {2}", IsCreated = true } },
                { EnumTriggerType.rmbranch, new TriggersMessageDetails() { Message = "Branch {2}", IsDeleted = true } },
                { EnumTriggerType.mkatt, new TriggersMessageDetails() { Message = "{0} attribute {1}", IsCreated = true } },
                { EnumTriggerType.rmattribute, new TriggersMessageDetails() { Message = "Attribute {1}", IsDeleted = true } },
                { EnumTriggerType.update, new TriggersMessageDetails() { Message = "Workspace {1} updated" } },
                { EnumTriggerType.merge, new TriggersMessageDetails() { Message = "{1} merged with {2}", NeedsCheckinSection = true } },
                { EnumTriggerType.add, new TriggersMessageDetails() { Message = "{0} checkin and data upload to {2}" } },
                { EnumTriggerType.rmchangeset, new TriggersMessageDetails() { Message = "Changeset in {2}", IsDeleted = true } },
                { EnumTriggerType.setselector, new TriggersMessageDetails() { Message = "Selector from workspace {1} changed" } },
                { EnumTriggerType.replicationwrite, new TriggersMessageDetails() { Message = "Replication write operation on {3}" } },
                { EnumTriggerType.replicationread, new TriggersMessageDetails() { Message = "Replication read operation on {3}" } },
                { EnumTriggerType.security, new TriggersMessageDetails() { Message = "Permissions have been modified in repository {3}" } },
                { EnumTriggerType.clientcheckout, new TriggersMessageDetails() { Message = "Item {1} is checked out" } },
                { EnumTriggerType.clientcheckin, new TriggersMessageDetails() { Message = "{0} client-side checkin to {2}", NeedsCheckinSection = true } },
                { EnumTriggerType.mkworkspace, new TriggersMessageDetails() { Message = "{0} workspace {1}", NeedsCheckinSection = true, IsCreated = true } },
                { EnumTriggerType.chattvalue, new TriggersMessageDetails() { Message = "Attribute {1} modified" } },
                { EnumTriggerType.editreview, new TriggersMessageDetails() { Message = "Review {1}", IsEdited = true } },
                { EnumTriggerType.mkreview, new TriggersMessageDetails() { Message = "{0} code review {1}", IsCreated = true } },
            };

        /// <summary>
        /// The title is built with int.MaxValue as the limit, so the full message is never
        /// truncated here.
        /// </summary>
        public static string HumanReadableMessageToString(HumanReadableMessage humanReadableMessage)
        {
            // After the action the title reads "New ..."; before it, "Next ...".
            string message = GetTitle(humanReadableMessage, humanReadableMessage.IsAfterAction ? NEW : NEXT, int.MaxValue);
            message += Environment.NewLine;

            if (humanReadableMessage.IsAfterAction && !string.IsNullOrEmpty(humanReadableMessage.PlasticLink))
            {
                message += humanReadableMessage.PlasticLink;
                message += Environment.NewLine;
            }

            // For an unknown action the result is just the empty title, a newline and possibly the
            // link, with no description.
            if (!MessageDetailsList.TryGetValue(humanReadableMessage.Action, out TriggersMessageDetails triggersMessageDetails))
                return message;

            message += GetDescription(humanReadableMessage, triggersMessageDetails);

            return message;
        }

        /// <summary>
        /// For example, checkin with "New" and branch "main" gives "New checkin to `main`". The
        /// item name is wrapped even when null or empty, giving "``", but only placeholders named
        /// in the template appear.
        /// </summary>
        public static string GetTitle(HumanReadableMessage humanReadableMessage, string newOrNextKey, int maxSize)
        {
            if (!MessageDetailsList.TryGetValue(humanReadableMessage.Action, out TriggersMessageDetails triggersMessageDetails))
            {
                return string.Empty;
            }

            // Extra arguments the template does not reference are ignored by string.Format.
            string message = string.Format(
                triggersMessageDetails.Message,
                newOrNextKey,
                "`" + humanReadableMessage.ItemName + "`",
                !string.IsNullOrEmpty(humanReadableMessage.Branch) ? "`" + humanReadableMessage.Branch + "`" : string.Empty,
                !string.IsNullOrEmpty(humanReadableMessage.Repository) ? "`" + humanReadableMessage.Repository + "`" : string.Empty);

            // Suffixes are applied in the order created, edited, deleted; mkrep with item "x" and
            // "New" gives "New repository `x` created".
            if (triggersMessageDetails.IsCreated)
            {
                message += " created";
            }

            if (triggersMessageDetails.IsEdited)
            {
                message += " edited";
            }

            if (triggersMessageDetails.IsDeleted)
            {
                message += " deleted";
            }

            // Attribute context is appended after the suffixes, in the order branch, changeset,
            // label.
            if (humanReadableMessage.IsAttribute)
            {
                if (!string.IsNullOrEmpty(humanReadableMessage.Branch))
                {
                    message += string.Format(" on branch `{0}`", humanReadableMessage.Branch);
                }

                // A negative changeset means none; changeset 0 is still appended.
                if (humanReadableMessage.Changeset >= 0)
                {
                    message += string.Format(" on changeset `{0}`", humanReadableMessage.Changeset);
                }

                if (!string.IsNullOrEmpty(humanReadableMessage.Label))
                {
                    message += string.Format(" on label `{0}`", humanReadableMessage.Label);
                }
            }

            // Truncation runs on the whole title, so a cut can fall inside an appended part.
            return TruncateHumanReadableMessage(message, maxSize);
        }

        /// <summary>
        /// The checkin section takes priority over the deleted flag, so mklabel and mkworkspace,
        /// which set both the checkin section and created flags, still get the changeset line. For
        /// example, Changeset 12 and Comment "fix" give "`12` fix".
        /// </summary>
        public static string GetDescription(HumanReadableMessage humanReadableMessage, TriggersMessageDetails message)
        {
            string description = string.Empty;
            if (message.NeedsCheckinSection)
            {
                description = "`" + humanReadableMessage.Changeset.ToString() + "` " + humanReadableMessage.Comment;
                return description;
            }

            // Deleted items get an empty description, dropping any comment.
            if (message.IsDeleted)
            {
                return description;
            }

            // The comment is returned as is and may be null.
            description = humanReadableMessage.Comment;
            return description;
        }

        /// <summary>
        /// Returns empty for null, the text unchanged when within maxSize, and otherwise a cut to
        /// maxSize characters.
        /// </summary>
        internal static string TruncateHumanReadableMessage(string humanReadableMessage, int maxSize)
        {
            if (humanReadableMessage == null)
            {
                return string.Empty;
            }

            if (humanReadableMessage.Length <= maxSize)
            {
                return humanReadableMessage;
            }

            // Text ending in a code fence keeps its first maxSize-20 characters, then a newline,
            // "...", a newline and a closing fence, so the fence stays closed. With maxSize 100
            // and "\r\n" newlines the result is 80+2+3+2+3 = 90 characters. This branch needs
            // maxSize of at least 20, or Substring throws.
            if (humanReadableMessage.EndsWith("```"))
            {
                return string.Format(
                    "{0}{1}...{1}```",
                    humanReadableMessage.Substring(0, maxSize - 20),
                    Environment.NewLine);
            }

            return humanReadableMessage.Substring(0, maxSize);
        }

        /// <summary>
        /// These supply the {0} word in the templates.
        /// </summary>
        private const string NEW = "New";
        private const string NEXT = "Next";
    }

    public static class EncryptWebTriggerSecret
    {
        /// <summary>
        /// Text starting with either prefix is passed through unchanged by EncryptIfNeeded.
        /// </summary>
        const string PREFIX = "|EnC|";
        const string TEMP_PREFIX = "|SoC|";

        /// <summary>
        /// Output of Encrypt starts with PREFIX, so calling this again on its result returns it
        /// untouched. Null and empty input are returned as they are.
        /// </summary>
        public static string EncryptIfNeeded(
            string text,
            byte[] key,
            FlexibleBufferPool bufferPool)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            if (text.StartsWith(PREFIX, StringComparison.Ordinal))
                return text;

            if (text.StartsWith(TEMP_PREFIX, StringComparison.Ordinal))
                return text;

            return Encrypt(text, key, bufferPool);
        }

        /// <summary>
        /// The result is PREFIX followed by Base64 of a 12-byte nonce, the ciphertext and a 16-byte
        /// tag. The key must be a valid AES key length of 16, 24 or 32 bytes, or AesGcm throws.
        /// </summary>
        internal static string Encrypt(
            string text,
            byte[] key,
            FlexibleBufferPool bufferPool)
        {
            // GetMaxByteCount is an upper bound, so GetBytes always fits. The pooled buffer may
            // also be larger, which is why the real byte count from GetBytes is used from here on.
            // For example, "abc" reserves at least 12 bytes but encodes to 3.
            int utf8Length = System.Text.Encoding.UTF8.GetMaxByteCount(text.Length);
            byte[] utf8Buf = bufferPool.TakeBufferUsingConfiguredWaitTime(utf8Length);
            try
            {
                int actualUtf8Length = System.Text.Encoding.UTF8.GetBytes(
                    text,
                    0,
                    text.Length,
                    utf8Buf,
                    0);

                // GCM ciphertext is as long as the plaintext, so 3 plaintext bytes need 12+3+16 =
                // 31 bytes.
                int totalCapacity = 12 + actualUtf8Length + 16;
                byte[] combined = bufferPool.TakeBufferUsingConfiguredWaitTime(totalCapacity);
                try
                {
                    Span<byte> nonce = new Span<byte>(combined, 0, 12);
                    Span<byte> ct = new Span<byte>(combined, 12, actualUtf8Length);
                    Span<byte> tag = new Span<byte>(combined, 12 + actualUtf8Length, 16);

                    // A fresh random nonce on each call makes equal secrets encrypt to different
                    // strings.
                    System.Security.Cryptography.RandomNumberGenerator.Fill(nonce);

                    ReadOnlySpan<byte> plaintext = new ReadOnlySpan<byte>(utf8Buf, 0, actualUtf8Length);

                    using (var aesGcm = new System.Security.Cryptography.AesGcm(key))
                    {
                        aesGcm.Encrypt(nonce, plaintext, ct, tag);
                    }

                    // Only the exact 12+length+16 bytes are encoded, not any extra capacity in the
                    // pooled buffer.
                    return PREFIX + Convert.ToBase64String(combined, 0, 12 + actualUtf8Length + 16);
                }
                finally
                {
                    // Both buffers go back to the pool even when encryption throws. The inner
                    // buffer is returned first, then the outer one.
                    bufferPool.ReturnBuffer(combined);
                }
            }
            finally
            {
                bufferPool.ReturnBuffer(utf8Buf);
            }
        }
    }
}
