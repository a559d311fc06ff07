using Codice.CM.SEIDInfo;
using Xunit;

namespace Server.Tests.Security
{
    public class LdapConfigTests
    {
        [Fact]
        public void DomainTurnsBetweenDottedAndDcForms()
        {
            Assert.Equal("DC=codice,DC=com", LdapDomainConverter.GetDcDomain("codice.com"));
            Assert.Equal("codice.com", LdapDomainConverter.GetDottedDomain("DC=codice,DC=com"));
            Assert.Equal("DC=a,DC=b", LdapDomainConverter.GetDcDomain("DC=a,DC=b"));
            Assert.Null(LdapDomainConverter.GetDcDomain(null));
        }

        [Fact]
        public void SecurityConfigStringKeepsTheSixFields()
        {
            LdapParameters parameters = new LdapParameters(
                "LDAP", "127.0.0.1", "3899", "cn=admin", "cipher", "dc=example,dc=com");

            string config = ConvertLdapParameter.ToSecurityConfigString(parameters);
            Assert.Equal("LDAP:127.0.0.1:3899:cn=admin:cipher:dc=example,dc=com", config);

            LdapParameters read = ConvertLdapParameter.FromSecurityConfigString(config);
            Assert.Equal("LDAP", read.typeOfServer);
            Assert.Equal(3899, read.port);
            Assert.Equal("cipher", read.cipherPassword);
            Assert.Equal(TypeOfLDAPServer.AD, TypeOfLDAPServer.ActiveDirectory);
        }

        [Fact]
        public void UserOnlyConfigStringHasTwoFields()
        {
            LdapParameters parameters =
                LdapParameters.CreateLdapParametersWithToken("alice", "token");

            string config = ConvertLdapParameter.ToSecurityConfigString(parameters);
            Assert.Equal("alice:token", config);
            Assert.Equal("alice", ConvertLdapParameter.FromSecurityConfigString(config).username);
            Assert.Null(ConvertLdapParameter.FromSecurityConfigString("a:b:c"));
        }
    }
}
