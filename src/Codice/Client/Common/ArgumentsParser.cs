/*
 * Splits a command line into arguments: spaces separate tokens except inside double quotes, which
 * group text and are themselves dropped. A single pass tracks whether it is inside quotes and
 * collects characters into a builder that is flushed into the result list at each unquoted space.
 */
using System.Collections.Generic;
using System.Text;

namespace Codice.Client.Common
{
    public class ArgumentsParser
    {
        public static string[] ParseArguments(string line)
        {
            List<string> result = new List<string>();
            ParserStatus status = ParserStatus.Regular;
            StringBuilder text = new StringBuilder();

            // Example: a "b c"  d gives a, b c and d, and x"y z" gives xy z, since quote marks
            // never reach the output.
            foreach (char c in line)
            {
                switch (c)
                {
                    case ' ':
                        if (status == ParserStatus.DoubleQuote)
                        {
                            text.Append(c);
                            break;
                        }
                        // Runs of spaces produce no empty arguments because the helper keeps the
                        // same builder when its trimmed content is empty.
                        text = AddParsedResult(text, result);
                        break;
                    case '\"':
                        if (status == ParserStatus.Regular)
                        {
                            status = ParserStatus.DoubleQuote;
                            break;
                        }

                        status = ParserStatus.Regular;
                        break;
                    default:
                        text.Append(c);
                        break;
                }
            }

            if (text.Length > 0)
            {
                result.Add(text.ToString());
            }

            return result.ToArray();
        }

        static StringBuilder AddParsedResult(StringBuilder current, List<string> result)
        {
            string aux = current.ToString().Trim();

            if (aux.Length == 0)
                return current;

            result.Add(aux);

            return new StringBuilder();
        }

        private enum ParserStatus
        {
            Regular,
            DoubleQuote
        }
    }
}
