/*
 * Turns a name into an id by replacing each character other than a letter, digit, underscore or
 * dot with one hyphen and then lowercasing, so "My Bot #1" gives "my-bot--1".
 */
using System.Text.RegularExpressions;

namespace WebAdmin.DevOps.Models
{
    internal static class ValidId
    {
        public static string GetId(string name)
        {
            return mRegex.Replace(name, "-").ToLower();
        }

        static Regex mRegex = new Regex(@"[^a-zA-Z0-9_.]");
    }
}
