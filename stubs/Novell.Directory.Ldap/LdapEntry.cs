// Stand-in for Novell.Directory.Ldap.LdapEntry (the Novell LDAP library is not served on NuGet):
// an entry found by a search, built from a System.DirectoryServices.Protocols SearchResultEntry.
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap
{
    public class LdapEntry
    {
        /// <summary>
        /// This stub stores a null dn or attribute set as given, where the Novell class puts an
        /// empty string and an empty set in their place.
        /// </summary>
        public LdapEntry(string dn, LdapAttributeSet attributes)
        {
            Dn = dn;
            mAttributes = attributes;
        }

        internal static LdapEntry FromSearchResultEntry(SearchResultEntry entry)
        {
            LdapAttributeSet attributes = new LdapAttributeSet();

            foreach (DictionaryEntry item in entry.Attributes)
            {
                DirectoryAttribute attribute = (DirectoryAttribute)item.Value;

                List<byte[]> values = new List<byte[]>();
                foreach (object value in attribute.GetValues(typeof(byte[])))
                    values.Add((byte[])value);

                string name = attribute.Name ?? (string)item.Key;
                attributes[name] = new LdapAttribute(name, values);
            }

            return new LdapEntry(entry.DistinguishedName, attributes);
        }

        public string Dn { get; }

        public LdapAttributeSet GetAttributeSet()
        {
            return mAttributes;
        }

        readonly LdapAttributeSet mAttributes;
    }
}
