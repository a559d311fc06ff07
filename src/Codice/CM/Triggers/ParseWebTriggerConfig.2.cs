// The copy of ParseWebTriggerConfig that CodeReviewPlugin.cs held beside the two classes it keeps.
// ParseWebTriggerConfig.cs holds the copy the build compiles; this one stays out of the build.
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
                // TryReadNextField returns false both at the end of input and on a bad quoted
                // field (empty or unclosed); a non-empty remaining tells the second case apart.
                if (!TryReadNextField(ref remaining, out ReadOnlySpan<char> field))
                {
                    if (!remaining.IsEmpty)
                    {
                        config = null;
                        return false;
                    }

                    // Input with only blanks ends up here with no URL and fails.
                    if (string.IsNullOrEmpty(config.Url)
                        || !IsValidUrl(config.Url))
                    {
                        config = null;
                        return false;
                    }

                    if (config.HttpMethod == null)
                    {
                        config.HttpMethod = System.Net.Http.HttpMethod.Post;
                    }

                    return true;
                }

                // field is never empty here, because an empty quoted field already failed. Any
                // field not starting with '-' is taken as the URL, quoted or not, and a second
                // such field fails the parse.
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

                // Every flag from here on takes a value, so a flag that ends the line fails.
                if (!TryReadNextField(ref remaining, out ReadOnlySpan<char> nextField))
                {
                    config = null;
                    return false;
                }

                if (field.Equals(FLAG_HTTP_METHOD, StringComparison.Ordinal))
                {
                    // Only GET, POST, PUT, DELETE, PATCH and HEAD are accepted, in any letter
                    // case.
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
                    // Headers allow an empty value ("X-Empty:") and variables do not; both need a
                    // non-empty key before the first colon.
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

        /// <summary>
        /// Only absolute http or https URLs pass, so a relative path or an ftp URL fails.
        /// </summary>
        private static bool IsValidUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri parsedUrl))
            {
                return false;
            }
            return parsedUrl.Scheme == Uri.UriSchemeHttp || parsedUrl.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// A bare field ends at the first space or tab; a quoted field runs to the next quote of
        /// the same kind and can hold blanks. Inside quotes, a backslash before a backslash, ' or "
        /// is dropped, and any other backslash stays as written; for example, 'a\'b c' gives a'b c.
        /// On success, remaining starts just after the field.
        /// </summary>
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
            if (firstChar != '\'' && firstChar != '"')
            {
                // Only space and tab split fields, so a newline stays inside a bare field.
                int nextWhitespaceIndex = remaining.IndexOfAny(' ', '\t');

                if (nextWhitespaceIndex < 0)
                {
                    field = remaining;
                    remaining = default;
                    return true;
                }

                field = remaining.Slice(0, nextWhitespaceIndex);
                // remaining keeps the blank, and ConsumeWhitespaces drops it on the next call.
                remaining = remaining.Slice(nextWhitespaceIndex);
                return true;
            }

            System.Text.StringBuilder escapedField = null;
            int substringStart = 1;

            for (int i = 1; i < remaining.Length; i++)
            {
                char currentChar = remaining[i];

                // The i + 1 check turns a trailing backslash into a plain character; the loop then
                // ends without a closing quote.
                if (currentChar == '\\' && i + 1 < remaining.Length)
                {
                    char nextChar = remaining[i + 1];
                    if (nextChar == '\\' || nextChar == '\'' || nextChar == '"')
                    {
                        // The builder is created only at the first escape, so fields without
                        // escapes are sliced without allocating.
                        escapedField ??= new System.Text.StringBuilder(remaining.Length);
                        escapedField.Append(remaining.Slice(substringStart, i - substringStart));
                        escapedField.Append(nextChar);

                        // Stepping past the escaped character keeps an escaped quote from closing
                        // the field.
                        i++;
                        substringStart = i + 1;
                    }
                    // With any other escape, both characters are kept, and the next character is
                    // checked normally on the next pass.
                    continue;
                }

                if (currentChar == firstChar)
                {
                    // An empty quoted field ('' or "") fails the parse instead of yielding an
                    // empty value.
                    if (i == 1)
                    {
                        field = default;
                        return false;
                    }

                    // Without escapes substringStart is still 1, so i - 1 is the length between
                    // the quotes: "ab" gives Slice(1, 2) = ab. With escapes, the tail after the
                    // last escape is appended.
                    field = escapedField == null
                        ? remaining.Slice(substringStart, i - 1)
                        : escapedField.Append(remaining.Slice(substringStart, i - substringStart)).ToString();

                    // Steps past the closing quote.
                    remaining = remaining.Slice(i + 1);
                    return true;
                }
            }

            // For an unclosed quote, remaining is left as it was, so TryParse sees it non-empty
            // and fails.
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
            // The split is at the first colon, so the value may hold more colons: "Authorization:
            // a:b" gives the key Authorization and the value a:b.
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

        /// <summary>
        /// Trims spaces and tabs only, matching the separators TryReadNextField uses.
        /// </summary>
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
}
