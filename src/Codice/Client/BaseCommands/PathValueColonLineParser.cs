/*
 * Splits one rule line into a rule and a value: the colon parser expects "rule: value", and the
 * space parser expects "value rule", taking the text after the last space as the rule. A failed
 * parse leaves both fields null, which IsParseError reports.
 */
namespace Codice.Client.BaseCommands
{
    public class RuleValuePair
    {
        public string Rule;
        public string Value;
        /// <summary>
        /// A null or empty rule or value counts as an error, which covers both fields left null by
        /// a failed parse.
        /// </summary>
        internal static bool IsParseError(RuleValuePair pair)
        {
            return
                string.IsNullOrEmpty(pair.Rule)
                || string.IsNullOrEmpty(pair.Value);
        }
    }
    public class PathValueColonLineParser : IPathValueLineParser
    {
        public RuleValuePair ParseLine(string line)
        {
            RuleValuePair result = new RuleValuePair();
            string[] tokens = line.Split(':');
            // Exactly one colon is required; "C:\dir:x" splits into three tokens and is left
            // unparsed.
            if (tokens.Length != 2)
                return result;
            result.Rule = tokens[0].Trim();
            result.Value = tokens[1].Trim();
            return result;
        }
    }
    public class PathValueSpaceLineParser : IPathValueLineParser
    {
        public RuleValuePair ParseLine(string line)
        {
            RuleValuePair result = new RuleValuePair();
            line = line.Trim();
            // The last space separates the parts: "my value .txt" gives Value "my value" and Rule
            // ".txt".
            int nLastToken = line.LastIndexOf(' ');
            // A line with no space leaves both fields null.
            if (nLastToken < 0)
                return result;
            result.Value = line.Substring(0, nLastToken).Trim();
            result.Rule = line.Substring(nLastToken).Trim();
            return result;
        }
    }
}
