using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils.Buffers;


namespace Codice.CM.Triggers
{
    public static class ParseWebTriggerConfig
    {
        public static bool TryParse(ReadOnlySpan<char> input, out WebTriggerConfig config)
        {
            config = new WebTriggerConfig();
            ReadOnlySpan<char> remaining = input;

            while (true)
            {
                if (!TryReadNextField(ref remaining, out ReadOnlySpan<char> field))
                {
                    // TryReadNextField also returns false for an unterminated or empty quoted
                    // field while input is still left. That case is a parse error, not the end of
                    // the input.
                    if (!remaining.IsEmpty)
                    {
                        config = null;
                        return false;
                    }

                    // The URL must be absolute and use http or https. A missing URL fails the
                    // parse even when every flag is valid.
                    if (string.IsNullOrEmpty(config.Url)
                        || !IsValidUrl(config.Url))
                    {
                        config = null;
                        return false;
                    }

                    // With no -X flag, the method defaults to POST.
                    if (config.HttpMethod == null)
                    {
                        config.HttpMethod = System.Net.Http.HttpMethod.Post;
                    }

                    return true;
                }

                // Fields are never empty here, because TryReadNextField fails rather than
                // returning an empty field, so indexing [0] is in range. Any field that does not
                // start with '-' is taken as the URL, and only one URL is allowed.
                if (field[0] != '-')
                {
                    if (config.Url != null)
                    {
                        config = null;
                        return false;
                    }
                    config.Url = field.ToString();
                    continue;
                }

                if (field.Equals(FLAG_JSON, StringComparison.Ordinal))
                {
                    config.JsonInput = true;
                    continue;
                }

                if (field.Equals(FLAG_NO_WAIT, StringComparison.Ordinal))
                {
                    config.FireAndForget = true;
                    continue;
                }

                // Every flag past this point takes one argument. A flag that is the last field
                // makes the parse fail.
                if (!TryReadNextField(ref remaining, out ReadOnlySpan<char> nextField))
                {
                    config = null;
                    return false;
                }

                if (field.Equals(FLAG_HTTP_METHOD, StringComparison.Ordinal))
                {
                    if (!TryParseHttpMethod(nextField, out System.Net.Http.HttpMethod method))
                    {
                        config = null;
                        return false;
                    }

                    config.HttpMethod = method;
                    continue;
                }

                if (field.Equals(FLAG_SIGNING_SECRET, StringComparison.Ordinal))
                {
                    config.SigningSecret = nextField.ToString();
                    continue;
                }

                if (field.Equals(FLAG_HEADER, StringComparison.Ordinal))
                {
                    // Headers may have an empty value, as in "X-Empty:". Variables passed with
                    // --var may not.
                    if (!TryReadKeyValueField(nextField, true, out KeyValuePair<string, string> headerKeyValuePair))
                    {
                        config = null;
                        return false;
                    }
                    config.Headers.Add(headerKeyValuePair);
                    continue;
                }

                if (field.Equals(FLAG_VAR, StringComparison.Ordinal))
                {
                    if (!TryReadKeyValueField(nextField, false, out KeyValuePair<string, string> variableKeyValuePair))
                    {
                        config = null;
                        return false;
                    }
                    config.Variables.Add(variableKeyValuePair);
                    continue;
                }

                // unknown flag
                config = null;
                return false;
            }
        }

        private static bool IsValidUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri parsedUrl))
            {
                return false;
            }
            return parsedUrl.Scheme == Uri.UriSchemeHttp || parsedUrl.Scheme == Uri.UriSchemeHttps;
        }

        private static bool TryReadNextField(
            ref ReadOnlySpan<char> remaining,
            out ReadOnlySpan<char> field)
        {
            ConsumeWhitespaces(ref remaining);

            if (remaining.IsEmpty)
            {
                field = default;
                return false;
            }

            char firstChar = remaining[0];
            // Unquoted fields end at the first space or tab. Quotes inside them are kept as they
            // are, and so are backslashes.
            if (firstChar != '\'' && firstChar != '"')
            {
                int nextWhitespaceIndex = remaining.IndexOfAny(' ', '\t');

                if (nextWhitespaceIndex < 0)
                {
                    field = remaining;
                    remaining = default;
                    return true;
                }

                field = remaining.Slice(0, nextWhitespaceIndex);
                // Leave the whitespace in place; the next call's ConsumeWhitespaces removes it.
                remaining = remaining.Slice(nextWhitespaceIndex);
                return true;
            }

            System.Text.StringBuilder escapedField = null;
            int substringStart = 1;

            for (int i = 1; i < remaining.Length; i++)
            {
                char currentChar = remaining[i];

                // Only a backslash before another backslash or either quote is an escape. For any
                // other character the backslash stays in the field, and the character after it is
                // checked on the next pass, so \x stays as the two characters \x.
                if (currentChar == '\\' && i + 1 < remaining.Length)
                {
                    char nextChar = remaining[i + 1];
                    if (nextChar == '\\' || nextChar == '\'' || nextChar == '"')
                    {
                        escapedField ??= new System.Text.StringBuilder(remaining.Length);
                        escapedField.Append(remaining.Slice(substringStart, i - substringStart));
                        escapedField.Append(nextChar);

                        // Skip the escaped character so an escaped quote is never taken as the
                        // closing quote. The next raw slice then starts just after it.
                        i++;
                        substringStart = i + 1;
                    }
                    continue;
                }

                if (currentChar == firstChar)
                {
                    // An empty quoted field ('' or "") is rejected. TryParse then sees leftover
                    // input and fails the whole parse.
                    if (i == 1)
                    {
                        field = default;
                        return false;
                    }

                    // A field built with no escapes is the slice between the quotes: it starts at
                    // index 1 and has length i - 1. With escapes, the builder gets the tail after
                    // the last escape, so for 'a\'b' the result is a'b.
                    field = escapedField == null
                        ? remaining.Slice(substringStart, i - 1)
                        : escapedField.Append(remaining.Slice(substringStart, i - substringStart)).ToString();

                    remaining = remaining.Slice(i + 1);
                    return true;
                }
            }

            // Reached when the closing quote is missing, including a trailing backslash at the end
            // of the input.
            field = default;
            return false;
        }

        private static void ConsumeWhitespaces(ref ReadOnlySpan<char> remaining)
        {
            int notWhitespaceIndex = 0;
            while (notWhitespaceIndex < remaining.Length
                   && (remaining[notWhitespaceIndex] == ' '
                       || remaining[notWhitespaceIndex] == '\t'))
            {
                notWhitespaceIndex++;
            }
            remaining = remaining.Slice(notWhitespaceIndex);
        }

        private static bool TryParseHttpMethod(
            ReadOnlySpan<char> field,
            out System.Net.Http.HttpMethod method)
        {
            // Method names are matched case-insensitively, so "get" works. Methods not listed here
            // fail the parse.
            if (field.Equals("GET", StringComparison.OrdinalIgnoreCase))
            {
                method = System.Net.Http.HttpMethod.Get;
                return true;
            }
            if (field.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                method = System.Net.Http.HttpMethod.Post;
                return true;
            }
            if (field.Equals("PUT", StringComparison.OrdinalIgnoreCase))
            {
                method = System.Net.Http.HttpMethod.Put;
                return true;
            }
            if (field.Equals("DELETE", StringComparison.OrdinalIgnoreCase))
            {
                method = System.Net.Http.HttpMethod.Delete;
                return true;
            }
            if (field.Equals("PATCH", StringComparison.OrdinalIgnoreCase))
            {
                method = System.Net.Http.HttpMethod.Patch;
                return true;
            }
            if (field.Equals("HEAD", StringComparison.OrdinalIgnoreCase))
            {
                method = System.Net.Http.HttpMethod.Head;
                return true;
            }
            method = null;
            return false;
        }

        private static bool TryReadKeyValueField(
            ReadOnlySpan<char> field,
            bool allowEmptyValue,
            out KeyValuePair<string, string> keyValuePair)
        {
            // Split on the first colon only, so the value may contain more colons: "Auth: a:b"
            // gives key "Auth" and value "a:b". The key must not be empty after trimming.
            int separatorIndex = field.IndexOf(':');

            if (separatorIndex < 0)
            {
                keyValuePair = default;
                return false;
            }

            ReadOnlySpan<char> headerKey = TrimWhitespaces(field.Slice(0, separatorIndex));

            if (headerKey.IsEmpty)
            {
                keyValuePair = default;
                return false;
            }

            ReadOnlySpan<char> headerValue = TrimWhitespaces(field.Slice(separatorIndex + 1));

            if (!allowEmptyValue && headerValue.IsEmpty)
            {
                keyValuePair = default;
                return false;
            }

            keyValuePair = new KeyValuePair<string, string>(
                headerKey.ToString(),
                headerValue.ToString());

            return true;
        }

        private static ReadOnlySpan<char> TrimWhitespaces(ReadOnlySpan<char> span)
        {
            int startIndex = 0;
            while (startIndex < span.Length && (span[startIndex] == ' ' || span[startIndex] == '\t'))
            {
                startIndex++;
            }

            int endIndex = span.Length;
            while (endIndex > startIndex && (span[endIndex - 1] == ' ' || span[endIndex - 1] == '\t'))
            {
                endIndex--;
            }

            return span.Slice(startIndex, endIndex - startIndex);
        }

        private const string FLAG_HTTP_METHOD = "-X";
        private const string FLAG_HEADER = "-H";
        private const string FLAG_JSON = "--json";
        private const string FLAG_NO_WAIT = "--no-wait";
        private const string FLAG_SIGNING_SECRET = "--signing-secret";
        private const string FLAG_VAR = "--var";
    }

    internal static class FormatWebTriggerMessage  
    {
        /// <summary>
        /// Format slots: {0} is New or Next, {1} is the item name, {2} is the branch and {3} is the
        /// repository. The last three are wrapped in backticks, and a missing branch or repository
        /// leaves its slot empty. The flags add a created, edited or deleted suffix and pick the
        /// kind of description.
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

        public static string HumanReadableMessageToString(HumanReadableMessage humanReadableMessage)
        {
            // int.MaxValue turns off truncation of the title. Past-tense actions read "New", and
            // the others read "Next".
            string message = GetTitle(humanReadableMessage, humanReadableMessage.IsAfterAction ? NEW : NEXT, int.MaxValue);
            message += Environment.NewLine;

            if (humanReadableMessage.IsAfterAction && !string.IsNullOrEmpty(humanReadableMessage.PlasticLink))
            {
                message += humanReadableMessage.PlasticLink;
                message += Environment.NewLine;
            }

            // An action not in the table gives an empty title line and no description.
            if (!MessageDetailsList.TryGetValue(humanReadableMessage.Action, out TriggersMessageDetails triggersMessageDetails))
                return message;

            message += GetDescription(humanReadableMessage, triggersMessageDetails);

            return message;
        }

        public static string GetTitle(HumanReadableMessage humanReadableMessage, string newOrNextKey, int maxSize)
        {
            if (!MessageDetailsList.TryGetValue(humanReadableMessage.Action, out TriggersMessageDetails triggersMessageDetails))
            {
                return string.Empty;
            }

            string message = string.Format(
                triggersMessageDetails.Message,
                newOrNextKey,
                "`" + humanReadableMessage.ItemName + "`",
                !string.IsNullOrEmpty(humanReadableMessage.Branch) ? "`" + humanReadableMessage.Branch + "`" : string.Empty,
                !string.IsNullOrEmpty(humanReadableMessage.Repository) ? "`" + humanReadableMessage.Repository + "`" : string.Empty);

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

            if (humanReadableMessage.IsAttribute)
            {
                if (!string.IsNullOrEmpty(humanReadableMessage.Branch))
                {
                    message += string.Format(" on branch `{0}`", humanReadableMessage.Branch);
                }

                // A negative changeset is taken as unset and left out.
                if (humanReadableMessage.Changeset >= 0)
                {
                    message += string.Format(" on changeset `{0}`", humanReadableMessage.Changeset);
                }

                if (!string.IsNullOrEmpty(humanReadableMessage.Label))
                {
                    message += string.Format(" on label `{0}`", humanReadableMessage.Label);
                }
            }

            return TruncateHumanReadableMessage(message, maxSize);
        }

        public static string GetDescription(HumanReadableMessage humanReadableMessage, TriggersMessageDetails message)
        {
            string description = string.Empty;
            // For checkin-style actions, the changeset number comes first, in backticks, followed
            // by the comment. Delete actions get no description, and every other action gets only
            // the comment.
            if (message.NeedsCheckinSection)
            {
                description = "`" + humanReadableMessage.Changeset.ToString() + "` " + humanReadableMessage.Comment;
                return description;
            }

            if (message.IsDeleted)
            {
                return description;
            }

            description = humanReadableMessage.Comment;
            return description;
        }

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

            // A message that ends in a code fence keeps a closing fence after the cut. The cut is
            // 20 characters short of maxSize to leave room for the newline, "..." and the fence.
            // This needs maxSize >= 20, or Substring throws.
            if (humanReadableMessage.EndsWith("```"))
            {
                return string.Format(
                    "{0}{1}...{1}```",
                    humanReadableMessage.Substring(0, maxSize - 20),
                    Environment.NewLine);
            }

            return humanReadableMessage.Substring(0, maxSize);
        }

        private const string NEW = "New";
        private const string NEXT = "Next";
    }

    public static class EncryptWebTriggerSecret
    {
        /// <summary>
        /// Text starting with either prefix is passed through unchanged, so a secret that is
        /// already stored is never encrypted twice.
        /// </summary>
        const string PREFIX = "|EnC|";
        const string TEMP_PREFIX = "|SoC|";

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

        internal static string Encrypt(
            string text,
            byte[] key,
            FlexibleBufferPool bufferPool)
        {
            // The buffer is sized for the worst case, and the pool may return a larger one. Only
            // actualUtf8Length bytes are used afterwards.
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

                // Layout: a 12-byte nonce, then the ciphertext (as long as the UTF-8 plaintext),
                // then a 16-byte GCM tag. For a 10-byte secret that is 38 bytes, base64-encoded
                // after the prefix.
                int totalCapacity = 12 + actualUtf8Length + 16;
                byte[] combined = bufferPool.TakeBufferUsingConfiguredWaitTime(totalCapacity);
                try
                {
                    Span<byte> nonce = new Span<byte>(combined, 0, 12);
                    Span<byte> ct = new Span<byte>(combined, 12, actualUtf8Length);
                    Span<byte> tag = new Span<byte>(combined, 12 + actualUtf8Length, 16);

                    // A fresh random nonce is drawn on every call, so the same secret with the
                    // same key gives different output each time.
                    System.Security.Cryptography.RandomNumberGenerator.Fill(nonce);

                    ReadOnlySpan<byte> plaintext = new ReadOnlySpan<byte>(utf8Buf, 0, actualUtf8Length);

                    // AesGcm accepts only a 16, 24 or 32-byte key and throws otherwise.
                    using (var aesGcm = new System.Security.Cryptography.AesGcm(key))
                    {
                        aesGcm.Encrypt(nonce, plaintext, ct, tag);
                    }

                    // Encode only the used length, since the pooled buffer may be longer.
                    return PREFIX + Convert.ToBase64String(combined, 0, 12 + actualUtf8Length + 16);
                }
                finally
                {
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
