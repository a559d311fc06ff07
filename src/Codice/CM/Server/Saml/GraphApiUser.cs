/*
 * A Graph user entry that also carries the time of the user's last password change.
 */
using System;

namespace Codice.CM.Server.Saml
{
    public class GraphApiUser : GraphApiEntry
    {
        /// <summary>
        /// Null when Graph does not return it, and RenewFromProviderToken then skips its
        /// password-change check.
        /// </summary>
        public Nullable<DateTimeOffset> LastPasswordChangeDateTime { get; set; }
    }
}
