// Stand-in for Novell.Directory.Ldap.LdapAttribute (the Novell LDAP library is not served on
// NuGet): one attribute of an entry read through System.DirectoryServices.Protocols.
using System.Collections.Generic;
using System.Text;

namespace Novell.Directory.Ldap
{
    public class LdapAttribute
    {
        public LdapAttribute(string name, List<byte[]> values)
        {
            Name = name;
            mValues = values;
        }

        public string Name { get; }

        /// <summary>
        /// The first value as UTF-8 text, or null when the attribute has no values.
        /// </summary>
        public string StringValue
        {
            get { return mValues.Count == 0 ? null : Encoding.UTF8.GetString(mValues[0]); }
        }

        public string[] StringValueArray
        {
            get
            {
                string[] result = new string[mValues.Count];
                for (int i = 0; i < mValues.Count; i++)
                    result[i] = Encoding.UTF8.GetString(mValues[i]);
                return result;
            }
        }

        /// <summary>
        /// The first value as raw bytes, or null when the attribute has no values.
        /// </summary>
        public byte[] ByteValue
        {
            get { return mValues.Count == 0 ? null : mValues[0]; }
        }

        readonly List<byte[]> mValues;
    }
}
