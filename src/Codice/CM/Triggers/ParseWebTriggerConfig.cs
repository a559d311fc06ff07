/*
 * Turns a trigger command line, written in a curl-like syntax, into a WebTriggerConfig. TryParse
 * pulls one field at a time from a shrinking span through TryReadNextField, which handles bare
 * words and single- or double-quoted fields with backslash escapes. Each field is then treated as
 * the URL, a switch, or a flag that consumes the following field as its value. Any malformed piece
 * makes the whole parse fail with a null config. Headers and variables go through
 * TryReadKeyValueField, and the method name goes through TryParseHttpMethod.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace Codice.CM.Triggers;

public static class ParseWebTriggerConfig
{
    /// <summary>
    /// Flags other than --json and --no-wait take the next field as their value.
    /// </summary>
    private const string FLAG_HTTP_METHOD = "-X";
    private const string FLAG_HEADER = "-H";
    private const string FLAG_JSON = "--json";
    private const string FLAG_NO_WAIT = "--no-wait";
    private const string FLAG_SIGNING_SECRET = "--signing-secret";
    private const string FLAG_VAR = "--var";

    /// <summary>
    /// Returns false with config set to null on any error. Flags may appear in any order and may
    /// repeat: later -X or --signing-secret values overwrite earlier ones, while -H and --var
    /// accumulate.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<char> input, out WebTriggerConfig config)
    {
        config = new WebTriggerConfig();

        ReadOnlySpan<char> remaining = input;

        // The loop also stops when a quoted field is empty or unclosed. In that case remaining is
        // not empty, so the check after the loop rejects the input.
        while (TryReadNextField(ref remaining, out ReadOnlySpan<char> field))
        {
            // not a flag
            if (field[0] != '-')
            {
                // Exactly one non-flag field is allowed, and it is taken as the URL.
                if (config.Url != null)
                {
                    config = null;
                    return false;
                }
                config.Url = field.ToString();
                continue;
            }

            if (field.Equals(FLAG_JSON.AsSpan(), StringComparison.Ordinal))
            {
                config.JsonInput = true;
                continue;
            }

            if (field.Equals(FLAG_NO_WAIT.AsSpan(), StringComparison.Ordinal))
            {
                config.FireAndForget = true;
                continue;
            }

            // A value-taking flag at the very end of the input has no content, so it fails here.
            if (!TryReadNextField(ref remaining, out ReadOnlySpan<char> flagContent))
            {
                config = null;
                return false;
            }

            if (field.Equals(FLAG_HTTP_METHOD, StringComparison.Ordinal))
            {
                if (!TryParseHttpMethod(flagContent, out HttpMethod httpMethod))
                {
                    config = null;
                    return false;
                }

                config.HttpMethod = httpMethod;
                continue;
            }

            if (field.Equals(FLAG_SIGNING_SECRET, StringComparison.Ordinal))
            {
                config.SigningSecret = flagContent.ToString();
                continue;
            }

            if (field.Equals(FLAG_HEADER, StringComparison.Ordinal))
            {
                if (!TryReadKeyValueField(flagContent, true, out KeyValuePair<string, string> keyValuePair))
                {
                    config = null;
                    return false;
                }

                config.Headers.Add(keyValuePair);
                continue;
            }

            if (field.Equals(FLAG_VAR, StringComparison.Ordinal))
            {
                if (!TryReadKeyValueField(flagContent, false, out KeyValuePair<string, string> keyValuePair))
                {
                    config = null;
                    return false;
                }

                config.Variables.Add(keyValuePair);
                continue;
            }


            // Unknown flags are rejected rather than ignored.
            config = null;
            return false;
        }

        // The URL must be present and must be an absolute http or https URI.
        if (!remaining.IsEmpty || string.IsNullOrEmpty(config.Url) || !IsValidUrl(config.Url))
        {
            config = null;
            return false;
        }
        // With no -X flag, the method defaults to POST, which the serializer relies on when it
        // omits -X for POST.
        if (config.HttpMethod == null)
            config.HttpMethod = HttpMethod.Post;

        return true;
    }

    static bool IsValidUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            return false;

        return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
    }

    /// <summary>
    /// Advances remaining past the returned field. Fields are separated by spaces or tabs. For
    /// example, "-X GET url" yields "-X", then "GET", then "url".
    /// </summary>
    static bool TryReadNextField(ref ReadOnlySpan<char> remaining, out ReadOnlySpan<char> field)
    {
        // consume any whitespaces in the beginning
        ConsumeWhitespaces(ref remaining);

        if (remaining.IsEmpty)
        {
            field = default;
            return false;
        }

        char first = remaining[0];

        // not a quote
        if (first != '\'' && first != '"')
        {
            // A bare field ends at the next space or tab, or at the end of the input.
            int indexSpace = remaining.IndexOfAny(' ', '\t');

            if (indexSpace < 0)
            {
                field = remaining;
                remaining = default;
                return true;
            }

            field = remaining[..indexSpace];
            remaining = remaining[indexSpace..];
            return true;
        }

        // the chars with their escape sequences removed, only created when an escape sequence is found
        StringBuilder fieldUnescaped = null;
        
        // the position of the first relevant char in the requested field
        int offsetStart = 1;
        // Scanning starts after the opening quote. Only a quote of the same kind closes the field,
        // so 'a"b' yields a"b.
        for (int i = 1; i < remaining.Length; i++)
        {
            char c = remaining[i];

            switch (c)
            {
                // Only \\, \' and \" are unescaped; any other backslash pair is kept literally. A
                // backslash as the last character cannot escape anything, so the field ends up
                // unclosed.
                case '\\' when i + 1 < remaining.Length:
                    char nextChar = remaining[i + 1];

                    switch (nextChar)
                    {
                        case '\\':
                        case '\'':
                        case '"':
                            if (fieldUnescaped == null)
                                fieldUnescaped = new StringBuilder(remaining.Length);

                            // Flushes the literal run since offsetStart, then the escaped
                            // character. For 'a\'b', "a" and "'" are appended, and offsetStart
                            // moves to the b.
                            fieldUnescaped.Append(remaining[offsetStart..i]).Append(nextChar);
                            
                            i++;
                            offsetStart = i + 1;
                            break;    
                    }
                    
                    break;

                // quote
                case var _ when c == first:
                    // if it's an empty string
                    if (i == 1)
                    {
                        field = default;
                        return false;
                    }
                
                    // Without escapes, the field is a slice between the quotes: for 'abc', i is 4
                    // and the slice is Slice(1, 3). Otherwise the builder is completed with the
                    // final literal run. Text directly after the closing quote becomes the next
                    // field.
                    field = fieldUnescaped == null ? remaining.Slice(offsetStart, i - 1) : fieldUnescaped.Append(remaining[offsetStart..i]).ToString().AsSpan();
                    remaining = remaining[(i + 1)..];
                    return true;
            }
        }

        // there's no ending quote
        field = default;
        return false;
    }

    /// <summary>
    /// Removes leading spaces and tabs only; other whitespace characters are treated as field
    /// content.
    /// </summary>
    static void ConsumeWhitespaces(ref ReadOnlySpan<char> remaining)
    {
        int whitespaceEnd = 0;
        for (; whitespaceEnd < remaining.Length; whitespaceEnd++)
        {
            char c = remaining[whitespaceEnd];
            if (c == ' ' || c == '\t')
                continue;

            break;
        }
        remaining = remaining[whitespaceEnd..];
    }

    /// <summary>
    /// Matches the six supported method names case-insensitively, so "get" is accepted. Any other
    /// name fails the parse.
    /// </summary>
    static bool TryParseHttpMethod(ReadOnlySpan<char> field, out HttpMethod method)
    {
        if (field.Equals("GET".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            method = HttpMethod.Get;
            return true;
        }

        if (field.Equals("POST".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            method = HttpMethod.Post;
            return true;
        }

        if (field.Equals("PUT".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            method = HttpMethod.Put;
            return true;
        }

        if (field.Equals("DELETE".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            method = HttpMethod.Delete;
            return true;
        }

        if (field.Equals("PATCH".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            method = HttpMethod.Patch;
            return true;
        }

        if (field.Equals("HEAD".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            method = HttpMethod.Head;
            return true;
        }

        method = null;
        return false;
    }

    /// <summary>
    /// Splits at the first colon, so the value may itself contain colons: "Authorization: Bearer
    /// a:b" gives the key Authorization. Key and value are trimmed of spaces and tabs, and an empty
    /// key always fails.
    /// </summary>
    static bool TryReadKeyValueField(ReadOnlySpan<char> field, bool allowEmptyValue, out KeyValuePair<string, string> keyValuePair)
    {
        int colonIndex = field.IndexOf(':');

        if (colonIndex < 0)
        {
            keyValuePair = default;
            return false;
        }

        ReadOnlySpan<char> key = TrimWhitespaces(field[..colonIndex]);
        
        if (key.IsEmpty)
        {
            keyValuePair = default;
            return false;
        }

        ReadOnlySpan<char> value = TrimWhitespaces(field[(colonIndex + 1)..]);

        // Headers pass true here and may have empty values; variables must have a non-empty value.
        if (!allowEmptyValue && value.IsEmpty)
        {
            keyValuePair = default;
            return false;
        }

        keyValuePair = new KeyValuePair<string, string>(key.ToString(), value.ToString());
        return true;
    }

    static ReadOnlySpan<char> TrimWhitespaces(ReadOnlySpan<char> span)
    {
        int leadingWhitespaces = 0;
        for (; leadingWhitespaces < span.Length; leadingWhitespaces++)
        {
            if (span[leadingWhitespaces] == ' ' || span[leadingWhitespaces] == '\t')
                continue;

            break;
        }

        int trailingWhitespaces = span.Length;
        // Stops at leadingWhitespaces, so an all-whitespace span yields an empty slice instead of
        // crossing indices.
        for (; trailingWhitespaces > leadingWhitespaces; trailingWhitespaces--)
        {
            if (span[trailingWhitespaces - 1] == ' ' || span[trailingWhitespaces - 1] == '\t')
                continue;

            break;
        }

        return span[leadingWhitespaces..trailingWhitespaces];
    }
}
