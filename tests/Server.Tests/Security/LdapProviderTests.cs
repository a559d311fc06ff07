using Codice.CM.Common;
using Codice.CM.SEIDInfo;
using Codice.CM.Server.LdapProvider;
using Novell.Directory.Ldap;
using Xunit;

namespace Server.Tests.Security
{
    /// <summary>
    /// The LDAP provider's sign-in against Debian's slapd on 127.0.0.1.
    /// </summary>
    public class LdapProviderTests : IClassFixture<SlapdFixture>
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the settings and connection are rebuilt
        /// each time, while the fixture is shared by the class.
        /// </summary>
        public LdapProviderTests(SlapdFixture slapd)
        {
            LdapParameters parameters = LdapParameters.CreateLdapParametersWithClearPassword(
                SlapdFixture.AdminDn, SlapdFixture.AdminPassword);
            parameters.typeOfServer = "LDAP";
            parameters.server = "127.0.0.1";
            parameters.port = slapd.Port;
            parameters.domain = "example.com";

            mSettings = LdapConnectionSettings.BuildFromLdapParameters(parameters, false);
            mConnection = new CleanLdapConnection(mSettings);
        }

        [Fact]
        public void UserIsFoundAndSignsInWithItsPassword()
        {
            // Searches for "alice" on the uid attribute and expects her entry under ou=people of
            // the fixture's base.
            string dn = LdapOperations.FindLdapUserDistinguishedName(
                mConnection.Get(), mSettings, mConstraints, "alice", "uid", null);

            Assert.Equal("uid=alice,ou=people," + SlapdFixture.BaseDn, dn);

            // Binds as alice with her password; the check passes when no exception is thrown.
            LdapOperations.CheckLdapAccessForUser(
                mSettings, mConstraints, "alice", dn, "alicepwd");
        }

        [Fact]
        public void WrongEmptyPasswordAndUnknownUserAreRefused()
        {
            string dn = "uid=alice,ou=people," + SlapdFixture.BaseDn;

            CmException wrong = Assert.Throws<CmException>(() =>
                LdapOperations.CheckLdapAccessForUser(mSettings, mConstraints, "alice", dn, "bad"));
            Assert.Equal("INVALID_CREDENTIALS", wrong.KeyMessage);

            // An empty password must be refused like a wrong one, because an LDAP simple bind with
            // a DN and no password is an unauthenticated bind that servers may accept.
            CmException empty = Assert.Throws<CmException>(() =>
                LdapOperations.CheckLdapAccessForUser(mSettings, mConstraints, "alice", dn, ""));
            Assert.Equal("INVALID_CREDENTIALS", empty.KeyMessage);

            // No entry has the uid "bob".
            CmException unknown = Assert.Throws<CmException>(() =>
                LdapOperations.FindLdapUserDistinguishedName(
                    mConnection.Get(), mSettings, mConstraints, "bob", "uid", null));
            Assert.Equal("NO_SUCH_USER", unknown.KeyMessage);
        }

        // "dave" is dave's uid and erin's display name: the SID is that of the entry the name
        // filter's best match picks, as at sign-in, and not of the server's first result.
        [Fact]
        public void AMemberNameMatchingTwoEntriesResolvesToTheSidOfTheBestMatch()
        {
            // The lookup matches on displayName.
            string sid = SIDResolver.GetSIDFromName(
                "dave", mConnection.Get(), mSettings, mConstraints, "displayName", null);

            Assert.Equal("S-1-5-21-1-2-3-1002", sid);
        }

        readonly LdapConnectionSettings mSettings;
        readonly CleanLdapConnection mConnection;
        /// <summary>
        /// Novell's TimeLimit is in milliseconds, so searches are limited to 10 seconds, with
        /// results fetched 100 at a time.
        /// </summary>
        readonly LdapSearchConstraints mConstraints =
            new LdapSearchConstraints { TimeLimit = 10000, BatchSize = 100 };
    }
}
