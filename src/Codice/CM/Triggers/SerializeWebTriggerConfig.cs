/*
 * Writes a WebTriggerConfig back into the command-line form that ParseWebTriggerConfig reads.
 * Values are emitted in a fixed order, and header, variable and secret values are single-quoted
 * with the same escapes the parser removes.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace Codice.CM.Triggers;

public static class SerializeWebTriggerConfig
{
    public static string Serialize(WebTriggerConfig config)
    {
        StringBuilder sb = new(128);
        
        // POST is the parser's default, so -X is written only for other methods.
        if (config.HttpMethod != null && config.HttpMethod != HttpMethod.Post)
        {
            sb.Append("-X ");
            sb.Append(config.HttpMethod.Method);
            sb.Append(' ');
        }

        sb.Append(config.Url);

        foreach (KeyValuePair<string,string> keyValuePair in config.Headers)
        {
            sb.Append(" -H ");
            // Written as "key: value"; the parser splits at the first colon and trims the space
            // again.
            AppendQuoted(sb, keyValuePair.Key + ": " + keyValuePair.Value);
        }


        if (config.JsonInput)
        {
            sb.Append(" --json");
        }

        if (!string.IsNullOrEmpty(config.SigningSecret))
        {
            sb.Append(" --signing-secret ");
            AppendQuoted(sb, config.SigningSecret);
        }

        if (config.FireAndForget)
        {
            sb.Append(" --no-wait");
        }

        foreach (KeyValuePair<string,string> keyValuePair in config.Variables)
        {
            sb.Append(" --var ");
            AppendQuoted(sb, keyValuePair.Key + ": " + keyValuePair.Value);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Escapes only backslash and single quote, the two characters that would otherwise end or
    /// alter a single-quoted field when parsed.
    /// </summary>
    static void AppendQuoted(StringBuilder sb, string content)
    {
        sb.Append('\'');
        for (int i = 0; i < content.Length; i++)
        {
            char the_char = content[i];
            if (the_char == '\\'
                || the_char == '\'')
                sb.Append('\\');

            sb.Append(the_char);
        }
        sb.Append('\'');
    }
}
