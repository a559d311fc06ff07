using System;
using System.Collections.Generic;

namespace Codice.CM.SEIDInfo
{
    /// <summary>
    /// Turns a domain between its dotted form ("codice.com") and its DC form
    /// ("DC=codice,DC=com"). A value already in the wanted form, null or empty comes back as it is.
    /// </summary>
    public static class LdapDomainConverter
    {
        public static string GetDcDomain(string domain)
        {
            if (string.IsNullOrEmpty(domain) || domain.Contains('='))
                return domain;

            List<string> parts = new List<string>();
            foreach (string part in domain.Split('.', StringSplitOptions.RemoveEmptyEntries))
                parts.Add("DC=" + part.Trim());

            return string.Join(",", parts);
        }

        public static string GetDottedDomain(string domain)
        {
            if (string.IsNullOrEmpty(domain) || !domain.Contains('='))
                return domain;

            List<string> parts = new List<string>();
            foreach (string rdn in domain.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = rdn.IndexOf('=');
                if (equals < 0)
                    continue;

                if (!rdn.Substring(0, equals).Trim().Equals("DC", StringComparison.OrdinalIgnoreCase))
                    continue;

                parts.Add(rdn.Substring(equals + 1).Trim());
            }

            return string.Join(".", parts);
        }
    }
}
