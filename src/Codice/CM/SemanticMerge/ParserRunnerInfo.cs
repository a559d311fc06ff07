/*
 * Splits one configuration line into tokens, takes out the -vm option and its value, uses the
 * first remaining token as the parser path and joins the rest back into the argument string. For
 * example, -vm "C:\jvm dir\java.exe" parser.jar "a b" c gives VirtualMachine C:\jvm dir\java.exe,
 * ParserPath parser.jar and Arguments "a b" c.
 */
using System.Collections.Generic;
using System.Text;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// How an external parser is run, read from its line in externalparsers.conf:
    /// the parser command and its arguments, optionally with "-vm &lt;path&gt;" naming the virtual
    /// machine (a JVM) that runs it. Quoted paths may hold spaces.
    /// </summary>
    public class ParserRunnerInfo
    {
        public string ParserPath { get; private set; }

        public string Arguments { get; private set; }

        public string VirtualMachine { get; private set; }

        public static ParserRunnerInfo FromConfigurationLine(string line)
        {
            ParserRunnerInfo result = new ParserRunnerInfo();
            List<string> tokens = Tokenize(line ?? string.Empty);
            List<string> rest = new List<string>();

            for (int i = 0; i < tokens.Count; i++)
            {
                // A -vm with no token after it is kept as an ordinary token; when there are
                // several -vm options, the last value wins.
                if (tokens[i] == VM_ARG && i + 1 < tokens.Count)
                {
                    result.VirtualMachine = tokens[++i];
                    continue;
                }

                rest.Add(tokens[i]);
            }

            // An empty or null line leaves ParserPath and VirtualMachine null and Arguments empty.
            if (rest.Count > 0)
            {
                result.ParserPath = rest[0];
                rest.RemoveAt(0);
            }

            result.Arguments = string.Join(" ", rest.ConvertAll(Quote));
            return result;
        }

        static string Quote(string token)
        {
            return token.Contains(" ") ? "\"" + token + "\"" : token;
        }

        static List<string> Tokenize(string line)
        {
            List<string> result = new List<string>();
            StringBuilder current = new StringBuilder();
            bool quoted = false;

            foreach (char c in line)
            {
                if (c == '"')
                {
                    // Quotes are dropped and only toggle whether whitespace splits, so an unclosed
                    // quote joins the rest of the line into one token.
                    quoted = !quoted;
                    continue;
                }

                if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (current.Length > 0)
                        result.Add(current.ToString());
                    current.Clear();
                    continue;
                }

                current.Append(c);
            }

            if (current.Length > 0)
                result.Add(current.ToString());

            return result;
        }

        const string VM_ARG = "-vm";
    }
}
