using System.Collections.Generic;

using Novell.Directory.Ldap;
using Xunit;

namespace Server.Tests.Security
{
    public class LdapStandInTests : IClassFixture<SlapdFixture>
    {
        public LdapStandInTests(SlapdFixture slapd)
        {
            mSlapd = slapd;
        }

        [Fact]
        public void AnonymousAndAdminBindsAreAccepted()
        {
            using (LdapConnection connection = Connect())
            {
                connection.Bind(null, null, mConstraints);
                Assert.True(connection.Bound);

                connection.Bind(SlapdFixture.AdminDn, SlapdFixture.AdminPassword, mConstraints);
                Assert.True(connection.Bound);
            }
        }

        [Fact]
        public void WrongPasswordIsRefusedWithInvalidCredentials()
        {
            using (LdapConnection connection = Connect())
            {
                LdapException e = Assert.Throws<LdapException>(() => connection.Bind(
                    "uid=alice,ou=people," + SlapdFixture.BaseDn, "wrong", mConstraints));

                Assert.Equal(LdapException.InvalidCredentials, e.ResultCode);
                Assert.False(connection.Bound);

                connection.Bind(
                    "uid=alice,ou=people," + SlapdFixture.BaseDn, "alicepwd", mConstraints);
                Assert.True(connection.Bound);
            }
        }

        [Fact]
        public void SearchReturnsTheEntriesWithTheirAttributes()
        {
            using (LdapConnection connection = ConnectAsAdmin())
            {
                ILdapSearchResults results = connection.Search(SlapdFixture.BaseDn,
                    LdapConnection.ScopeSub, "(uid=alice)", null, false, mConstraints);

                Assert.True(results.HasMore());
                Assert.Equal(1, results.Count);

                LdapEntry alice = results.Next();
                Assert.Equal("uid=alice,ou=people," + SlapdFixture.BaseDn, alice.Dn);
                Assert.Equal("Alice", alice.GetAttributeSet()["CN"].StringValue);
                Assert.Contains("inetOrgPerson", alice.GetAttributeSet()["objectClass"].StringValueArray);

                Assert.False(results.HasMore());
                Assert.Null(results.Next());
            }
        }

        [Fact]
        public void SizeLimitErrorFollowsTheEntriesReceivedBeforeIt()
        {
            using (LdapConnection connection = ConnectAsAdmin())
            {
                LdapSearchConstraints oneResult = new LdapSearchConstraints { MaxResults = 1 };

                ILdapSearchResults results = connection.Search(SlapdFixture.BaseDn,
                    LdapConnection.ScopeSub, "(objectClass=*)", null, false, oneResult);

                List<LdapEntry> entries = new List<LdapEntry>();
                LdapException e = Assert.Throws<LdapException>(() =>
                {
                    while (results.HasMore())
                        entries.Add(results.Next());
                });

                Assert.Single(entries);
                Assert.Equal(LdapException.SizeLimitExceeded, e.ResultCode);
            }
        }

        [Fact]
        public void ReadFindsAnEntryAndRefusesAMissingOne()
        {
            using (LdapConnection connection = ConnectAsAdmin())
            {
                Assert.Equal(SlapdFixture.BaseDn,
                    connection.Read(SlapdFixture.BaseDn, mConstraints).Dn);

                LdapException e = Assert.Throws<LdapException>(() => connection.Read(
                    "uid=nobody,ou=people," + SlapdFixture.BaseDn, mConstraints));
                Assert.Equal(LdapException.NoSuchObject, e.ResultCode);
            }
        }

        [Fact]
        public void ConnectingWhereNoServerListensFails()
        {
            LdapConnection connection = new LdapConnection();

            LdapException e = Assert.Throws<LdapException>(() => connection.Connect("127.0.0.1", 1));

            Assert.Equal(LdapException.ConnectError, e.ResultCode);
            Assert.False(connection.Connected);
        }

        LdapConnection Connect()
        {
            LdapConnection connection = new LdapConnection();
            connection.Connect("127.0.0.1", mSlapd.Port);
            Assert.True(connection.Connected);
            return connection;
        }

        LdapConnection ConnectAsAdmin()
        {
            LdapConnection connection = Connect();
            connection.Bind(SlapdFixture.AdminDn, SlapdFixture.AdminPassword, mConstraints);
            return connection;
        }

        readonly SlapdFixture mSlapd;
        readonly LdapSearchConstraints mConstraints =
            new LdapSearchConstraints { TimeLimit = 10000, BatchSize = 100 };
    }
}
