/*
 * Pairs a SEID with a user name, with value equality over both fields.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class ResolvedUser
    {
        public SEID User;
        public string Name;

        public ResolvedUser(SEID user, string name)
        {
            User = user;
            Name = name;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ResolvedUser))
                return false;

            ResolvedUser target = (ResolvedUser)obj;
            // Names are compared case-sensitively with the current culture through string.Compare,
            // and the SEIDs with the == operator.
            return string.Compare(Name, target.Name) == 0
                && User == target.User;
        }

        public override int GetHashCode()
        {
            // The hash combines both fields with XOR, matching the two fields that Equals
            // compares.
            return Name.GetHashCode() ^ User.GetHashCode();
        }
    }
}
