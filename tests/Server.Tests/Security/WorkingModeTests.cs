/*
 * Checks sign-in and user lookup for the LDAP, local Unix and manual group providers by building
 * each provider directly. It also checks the denied-users file and the network allow list, using
 * files in a folder created for each test. The LDAP test talks to the slapd from SlapdFixture,
 * which IClassFixture starts once for the whole class. The shared StartedServer supplies only the
 * folder that holds the per-test files.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.AllowList;
using Codice.CM.Server.DenyAccess;
using Codice.CM.Server.LdapProvider;
using Codice.CM.Server.LocalGroupProvider;
using Codice.Utils;
using SecurityManager.Tokens;
using SecurityManager.Users;
using Server.Tests.Start;
using Xunit;

using static PlasticPipe.PlasticProtocol.Server.ConnectionFromClient;

namespace Server.Tests.Security
{
    /// <summary>
    /// The working modes the shared server does not run in, through the provider UserInfoLoader
    /// builds for each, and the allow and deny lists the connections check, on files of their own.
    /// </summary>
    [Collection("Server")]
    public class WorkingModeTests : IClassFixture<SlapdFixture>
    {
        public WorkingModeTests(StartedServer server, SlapdFixture slapd)
        {
            // A fresh subfolder for each test keeps the deny and allow list files of different
            // tests apart.
            mDir = Path.Combine(server.Dir, "sec-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(mDir);
            mSlapd = slapd;
        }

        [Fact]
        public void LdapModeSignsInADirectoryUserAndRefusesAWrongPassword()
        {
            string key = TokenSecretKey.Create();
            ISEIDProvider provider = new LdapSEIDProvider(
                new CreatePlasticToken(key, TimeSpan.FromHours(1)),
                JwtTokenValidator.Build(key, null, null, null, null, null, null),
                null, null, null, new GetTokenVersionSupportedByClient());
            // The security string points at the fixture's loopback port, binds as the directory
            // manager and gives example.com as the domain, matching the fixture's base DN.
            provider.ConfigureProvider(Codice.CM.ConfigureHelper.ConfigureHelper.BuildSecurityConfigString(
                "LDAP", "127.0.0.1", mSlapd.Port.ToString(), SlapdFixture.AdminDn,
                SlapdFixture.AdminPassword, "example.com"));

            // The password goes through GetCipherPassword, not the one-way form the user/password
            // provider is given in SecurityTests.
            SEID alice = provider.GetSEID("alice", CryptoServices.GetCipherPassword("alicepwd"), 0);

            Assert.Equal(TokenValidationResult.Ok, provider.ValidateCredentials(alice));
            Assert.ThrowsAny<Exception>(
                () => provider.GetSEID("alice", CryptoServices.GetCipherPassword("bad"), 0));
        }

        [Fact]
        public void LocalUnixUsersAreKnownByNameAndId()
        {
            // These checks rely on the host having a root account with id 0, as Unix systems do.
            ISEIDProvider byName = new LocalGroupSEIDProvider(SEIDWorkingMode.NameWorkingMode);
            ISEIDProvider byNameId = new LocalGroupSEIDProvider(SEIDWorkingMode.NameIDWorkingMode);

            Assert.True(byName.IsKnownSeid(new SEID("root", false)));
            Assert.False(byName.IsKnownSeid(new SEID("nosuchunixuser", false)));
            // In NameIDWorkingMode the SEID holds "name:id", and the name is read back from that
            // form. An unknown name gives null instead of throwing.
            Assert.Equal("root:0", byNameId.GetSEIDFromName("root", false).Data);
            Assert.Equal("root", byNameId.GetNameFromSEID(new SEID("root:0", false)));
            Assert.Null(byNameId.GetSEIDFromName("nosuchunixuser", false));
        }

        [Fact]
        public void ManualModeGivesAUserItsGroupsButNotTheOtherMembers()
        {
            ManualGroupProvider manual = new ManualGroupProvider();
            SEID alice = new SEID("alice", false);
            SEID developers = new SEID("developers", true);
            // Two users join the group; GetSEIDGroups for one user must list only the group, not
            // the other member.
            manual.AddSEIDToGroup(alice, developers);
            manual.AddSEIDToGroup(new SEID("bob", false), developers);

            Assert.Equal(new[] { developers }, ((ISEIDProvider)manual).GetSEIDGroups(alice));
        }

        [Fact]
        public void ManualModeSignsInAKnownUserWithAPlainPasswordAndRefusesAnUnknownOne()
        {
            ManualGroupProvider manual = new ManualGroupProvider();
            manual.AddSEID(new SEID("alice", false));
            ISEIDProvider provider = manual;

            // Without token support, GetSEID returns the plain name SEID for the added user.
            Assert.Equal(new SEID("alice", false), provider.GetSEID("alice", "alicepwd", 0));

            string key = TokenSecretKey.Create();
            CreatePlasticToken create = new CreatePlasticToken(key, TimeSpan.FromHours(1));
            // With token support configured, GetSEID must still return the plain name SEID, not a
            // token.
            manual.ConfigureTokenSupport(create,
                JwtTokenValidator.Build(key, null, null, null, null, null, null),
                new SecurityManager.Tokens.PersonalAccessToken.Renew(create));

            Assert.Equal(new SEID("alice", false), provider.GetSEID("alice", "alicepwd", 0));
            // bob was never added, so sign-in fails with CmInvalidCredentialsException.
            Assert.Throws<CmInvalidCredentialsException>(() => provider.GetSEID("bob", "bobpwd", 0));
        }

        [Fact]
        public void DeniedUsersFileRefusesItsUsersAndFollowsItsChanges()
        {
            string file = Path.Combine(mDir, "deniedusers.conf");
            // Besides a comment line, the file holds a name padded with spaces, which must still
            // be denied.
            File.WriteAllText(file, "// blocked\n  mallory  \n");
            IDenyAccessToUser deny = new DenyAccessToUser(file, 0);

            Assert.True(deny.DenyAccessToUser("mallory"));
            Assert.False(deny.DenyAccessToUser("alice"));

            File.WriteAllText(file, "alice\n");
            // The rewrite is dated a minute ahead, so the list sees a newer write time than the
            // one it loaded, even if both writes fall in the same clock tick.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));
            Assert.True(deny.DenyAccessToUser("alice"));
            Assert.False(deny.DenyAccessToUser("mallory"));

            // With the file gone, nobody is denied.
            File.Delete(file);
            Assert.False(deny.DenyAccessToUser("alice"));
        }

        [Theory]
        [InlineData("127.0.0.1", "alice", true)]
        [InlineData("127.0.0.1", "ALICE", true)]
        [InlineData("127.0.0.1", "bob", false)]
        [InlineData("127.0.0.10", "alice", false)]
        [InlineData("10.0.3.4", "bob", true)]
        [InlineData("192.168.1.1", "alice", false)]
        public void NetworkAllowListLetsInOnlyListedAddressesAndUsers(
            string address, string user, bool allowed)
        {
            StoreNetworkAllowList store = new StoreNetworkAllowList(
                mDir, null, LockPerOrganization.Build("test"));
            store.WriteContent(null, "// office\n127.0.0.1 alice\n10.0.\n");
            ICheckNetworkAllowList allowList = new NetworkAllowList(null, store, 0);

            Assert.Equal(allowed, allowList.Allowed(address, user, null));
        }

        readonly string mDir;
        readonly SlapdFixture mSlapd;
    }
}
