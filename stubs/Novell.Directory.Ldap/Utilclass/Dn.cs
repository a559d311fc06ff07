// Stand-in for Novell.Directory.Ldap.Utilclass.Dn (the Novell LDAP library is not served on
// NuGet): parses a distinguished name into its relative names and prints it back in plain form.
using System;
using System.Collections.Generic;
using System.Text;

namespace Novell.Directory.Ldap.Utilclass
{
    public class Dn
    {
        /// <summary>
        /// Throws ArgumentException when dn is not a list of type=value parts separated by
        /// commas. Spaces around the parts, types and values are dropped; escaped characters
        /// (a backslash before them) stay as they are.
        /// </summary>
        public Dn(string dn)
        {
            if (dn == null)
                throw new ArgumentNullException(nameof(dn));

            foreach (string rdn in SplitUnescaped(dn, ','))
                mRdns.Add(ParseRdn(rdn, dn));
        }

        public override string ToString()
        {
            return string.Join(",", mRdns);
        }

        static string ParseRdn(string rdn, string dn)
        {
            List<string> result = new List<string>();

            foreach (string typeAndValue in SplitUnescaped(rdn, '+'))
            {
                int equals = IndexOfUnescaped(typeAndValue, '=');
                if (equals <= 0)
                    throw new ArgumentException("Invalid distinguished name: " + dn);

                string type = typeAndValue.Substring(0, equals).Trim();
                string value = TrimUnescaped(typeAndValue.Substring(equals + 1));

                if (type.Length == 0 || value.Length == 0)
                    throw new ArgumentException("Invalid distinguished name: " + dn);

                result.Add(type + "=" + value);
            }

            return string.Join("+", result);
        }

        static List<string> SplitUnescaped(string text, char separator)
        {
            List<string> result = new List<string>();
            StringBuilder current = new StringBuilder();

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                if (c == '\\' && i + 1 < text.Length)
                {
                    current.Append(c).Append(text[++i]);
                    continue;
                }

                if (c == separator)
                {
                    result.Add(current.ToString());
                    current.Clear();
                    continue;
                }

                current.Append(c);
            }

            result.Add(current.ToString());
            return result;
        }

        static int IndexOfUnescaped(string text, char c)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\')
                {
                    i++;
                    continue;
                }

                if (text[i] == c)
                    return i;
            }

            return -1;
        }

        static string TrimUnescaped(string value)
        {
            string result = value.TrimStart();
            int end = result.Length;

            while (end > 0 && result[end - 1] == ' ' && !(end > 1 && result[end - 2] == '\\'))
                end--;

            return result.Substring(0, end);
        }

        readonly List<string> mRdns = new List<string>();
    }
}
