/*
 * Turns a web trigger configuration into one command-line style string. The parts go in a fixed
 * order: the method flag when it is not POST, then the URL, headers, the JSON switch, the signing
 * secret, the no-wait switch and variables. Each header, variable and secret is single-quoted
 * through AppendQuoted.
 */
using System.Text;

namespace Codice.CM.Triggers
{
    public static class SerializeWebTriggerConfig
    {
        public static string Serialize(WebTriggerConfig config)
        {
            StringBuilder sb = new StringBuilder(128);

            // Don't include the HTTP method if it's the default placeholder value or if it's POST,
            // as that is the default method for a webhook trigger.
            if (config.HttpMethod != null && config.HttpMethod != System.Net.Http.HttpMethod.Post)
            {
                sb.Append("-X ");
                sb.Append(config.HttpMethod.Method);
                sb.Append(' ');
            }

            // Unlike headers, variables and the secret, the URL is appended without quotes.
            sb.Append(config.Url);

            foreach (var pair in config.Headers)
            {
                sb.Append(" -H ");
                // Each header becomes one quoted "Key: Value" argument, so header X-A with value b
                // then gives -H 'X-A: b'.
                AppendQuoted(sb, pair.Key + ": " + pair.Value);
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

            foreach (var pair in config.Variables)
            {
                sb.Append(" --var ");
                AppendQuoted(sb, pair.Key + ": " + pair.Value);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Wraps content in single quotes and puts a backslash before each backslash or quote, so
        /// a'b becomes 'a\'b' and empty content gives ''.
        /// </summary>
        static void AppendQuoted(StringBuilder sb, string content)
        {
            sb.Append('\'');
            for (int i = 0; i < content.Length; ++i)
            {
                char c = content[i];

                // Escape single quote and backslash characters.
                if (c == '\\' || c == '\'')
                {
                    sb.Append('\\');
                }

                sb.Append(c);
            }
            sb.Append('\'');
        }
    }
}
