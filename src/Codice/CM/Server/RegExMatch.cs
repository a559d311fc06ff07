using System;
using System.Text.RegularExpressions;

namespace Codice.CM.Server
{
    //This class converts a simplead regular expression to a .NET regex

    public class RegExMatch
    {
        public static bool Match(string input, string pattern)
        {
            return Regex.IsMatch(input, ToRegEx(pattern));
        }

        /// <summary>
        /// Dots are escaped before * and ? are converted; otherwise the dots those produce would be
        /// escaped too. Example: "a?.*" becomes "a.\..*".
        /// </summary>
        static string ToRegEx(string input)
        {
            //All "." characters are literal in the expected behaviour
            string removeDots = input.Replace(".", "\\.");
            //The * will be matched as in linux
            string wildcard = removeDots.Replace("*", ".*");
            //The ? will be matched as in linux
            string oneCharacter = wildcard.Replace("?", ".");
            return oneCharacter;
        }
    }
}
