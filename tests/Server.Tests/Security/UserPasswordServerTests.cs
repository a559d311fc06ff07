/*
 * Runs second servers in user/password mode and checks personal access tokens and the lockout
 * after failed sign-ins. Each test starts a SecondServer with TokensOn or with protection
 * settings, plus the mode rewrite from SignInTests. SignIn sends a one-way ciphered password, and
 * As and Anonymous from SignInTests carry the SEIDs. The constructor adds two users to the users
 * file, and mKept puts that file and the groups file back when Dispose runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.UpProvider;
using Codice.Utils;
using PlasticPipe;
using Server.Tests.Start;
using Xunit;

using static Server.Tests.Security.SignInTests;

namespace Server.Tests.Security
{
    /// <summary>
    /// Second servers in user/password mode, with personal access tokens switched on: their users
    /// are the users.conf beside the server's assembly, which umtool writes.
    /// </summary>
    [Collection("Server")]
    public class UserPasswordServerTests : IDisposable
    {
        public UserPasswordServerTests()
        {
            // This runs after mKept's initializer has read the users and groups files, so the
            // users added here are removed again in Dispose.
            SecurityTests.Ok("cu", "patuser", "patpwd");
            SecurityTests.Ok("cu", "other", "otherpwd");
        }

        public void Dispose()
        {
            // Restores or deletes the users and groups files as they were before this test's users
            // were added.
            mKept.Dispose();
        }

        [Fact]
        public void APersonalAccessTokenIsIssuedUsedAndRefusedOnceRevoked()
        {
            using (SecondServer server = new SecondServer(TokensOn, WorkingMode("UPWorkingMode")))
            {
                SEID signedIn = SignIn(server.Port, "patuser", "patpwd");
                ISecurityHandler security = As<ISecurityHandler>(server.Port, signedIn, Up);

                // A one-day lifetime, inside the 30-day cap that TokensOn sets.
                AccessTokenInfo info = security.CreateAccessToken("ci", TimeSpan.FromDays(1));
                // The revealed SEID's Password is the token itself.
                SEID token = security.RevealAccessToken(info.Id);

                Assert.NotEqual(signedIn.Password, token.Password);
                // LOCALHOST gives the token's credentials their own connection rather than reusing
                // signedIn's.
                Assert.Equal("patuser", As<ISecurityHandler>(server.Port, token, Up, "LOCALHOST")
                    .GetNameFromSEID(new SEID("patuser", false)));
                // A token issued from an access token cannot issue more.
                Assert.Contains("SECURITY_CANT_CREATE_ACCESS_TOKEN", Record.Exception(
                    () => As<ISecurityHandler>(server.Port, token, Up, "LOCALHOST").CreateAccessToken("x", null))?.Message);

                // As again, to put signedIn's credentials back on the call context after the calls
                // made as the token.
                security = As<ISecurityHandler>(server.Port, signedIn, Up);
                security.RevokeAccessToken(info.Id);
                Assert.Contains("SECURITY_ACCESS_TOKEN_DOES_NOT_EXIST",
                    Record.Exception(() => security.RevealAccessToken(info.Id))?.Message);
                // Signing in with it renews it from the access token, which is gone.
                Assert.Contains("SECURITY_ACCESS_TOKEN_DOES_NOT_EXIST", Record.Exception(
                    () => Anonymous(server.Port, Up).GetSEID("patuser", token.Password))?.Message);
            }
        }

        [Fact]
        public void AnExpiredAccessTokenIsNotRevealedNorRenewed()
        {
            using (SecondServer server = new SecondServer(TokensOn, WorkingMode("UPWorkingMode")))
            {
                SEID signedIn = SignIn(server.Port, "patuser", "patpwd");
                ISecurityHandler security = As<ISecurityHandler>(server.Port, signedIn, Up);
                // Two seconds, which the three-second sleep below outlasts.
                AccessTokenInfo info = security.CreateAccessToken("short", TimeSpan.FromSeconds(2));
                SEID token = security.RevealAccessToken(info.Id);

                System.Threading.Thread.Sleep(3000);

                Assert.Contains("SECURITY_ACCESS_TOKEN_EXPIRED",
                    Record.Exception(() => security.RevealAccessToken(info.Id))?.Message);
                // Any exception is enough when the expired token is used directly.
                Assert.NotNull(Record.Exception(() => As<ISecurityHandler>(server.Port, token, Up, "LOCALHOST")
                    .GetNameFromSEID(new SEID("patuser", false))));
                Assert.Contains("SECURITY_ACCESS_TOKEN_EXPIRED", Record.Exception(
                    () => Anonymous(server.Port, Up).GetSEID("patuser", token.Password))?.Message);
            }
        }

        [Fact]
        public void OnlyUsersOnTheAllowListCreateAccessTokensAndOnlyAnAdministratorChangesIt()
        {
            using (SecondServer server = new SecondServer(TokensOn, WorkingMode("UPWorkingMode")))
            {
                ISecurityHandler other = As<ISecurityHandler>(
                    server.Port, SignIn(server.Port, "other", "otherpwd"), Up);
                // other is absent from AllowedUsers, which lists only patuser.
                Assert.Contains("SECURITY_CANT_CREATE_ACCESS_TOKEN",
                    Record.Exception(() => other.CreateAccessToken("no", null))?.Message);

                ISecurityHandler security = As<ISecurityHandler>(
                    server.Port, SignIn(server.Port, "patuser", "patpwd"), Up);
                // 31 days is over the 30.00:00:00 AccessTokenLifespan in TokensOn.
                Assert.Contains("ACCESS_TOKEN_LIFETIME_EXCEEDS_MAXIMUM", Record.Exception(
                    () => security.CreateAccessToken("long", TimeSpan.FromDays(31)))?.Message);
                // A new storage's owner is everybody, which makes nobody its administrator.
                Assert.Contains("ONLY_ADMIN_CAN_EXECUTE_ADMIN_COMMAND", Record.Exception(
                    () => security.AddSeidsToAccessTokenAllowlist(new List<SEID> { new SEID("other", false) }))?.Message);

                // A null lifetime is accepted.
                Guid id = security.CreateAccessToken("mine", null).Id;
                // Without options the list holds only the caller's tokens, here exactly the one
                // just made.
                Assert.Equal(new[] { id }, security.ListAccessTokens(ListAccessTokensOptions.None).Select(t => t.Id));
                Assert.Contains("ONLY_ADMIN_CAN_EXECUTE_ADMIN_COMMAND", Record.Exception(
                    () => security.ListAccessTokens(ListAccessTokensOptions.AllUsers))?.Message);
            }
        }

        [Fact]
        public void SignInsAreRefusedAfterTooManyWrongPasswords()
        {
            // Two failed attempts allowed per window, with a 10 ms backoff.
            using (SecondServer server = new SecondServer(
                "<AuthenticationProtectionSettings><MaxFailedAttemptsPerTimeWindow>2</MaxFailedAttemptsPerTimeWindow>" +
                "<BackoffMilliseconds>10</BackoffMilliseconds></AuthenticationProtectionSettings>",
                WorkingMode("UPWorkingMode")))
            {
                // A correct sign-in first, then two wrong ones to use up the allowance.
                Assert.Equal("patuser", SignIn(server.Port, "patuser", "patpwd").Data);
                for (int i = 0; i < 2; i++)
                    Assert.Contains("INVALID_CREDENTIALS",
                        Record.Exception(() => SignIn(server.Port, "patuser", "wrong"))?.Message);

                // The server refuses it (TOO_MANY_FAILED_AUTHENTICATION_ATTEMPTS) and closes the
                // connection.
                Assert.NotNull(Record.Exception(() => SignIn(server.Port, "patuser", "patpwd")));
                // Another user signs in (on a connection of its own).
                Assert.Equal("other", As<ISecurityHandler>(server.Port, new SEID("other", false), Up, "LOCALHOST")
                    .GetSEID("other", CryptoServices.GetOneWayCipherPassword("otherpwd", false)).Data);
            }
        }

        /// <summary>
        /// GetSEID is given the one-way ciphered password, not the plain one.
        /// </summary>
        static SEID SignIn(int port, string user, string password)
        {
            return Anonymous(port, Up).GetSEID(
                user, CryptoServices.GetOneWayCipherPassword(password, false));
        }

        const SEIDWorkingMode Up = SEIDWorkingMode.UPWorkingMode;

        /// <summary>
        /// 30.00:00:00 is a TimeSpan of 30 days, and patuser is the only allowed user.
        /// </summary>
        const string TokensOn =
            "<AccessTokensSettings><Enabled>true</Enabled>" +
            "<AccessTokenLifespan>30.00:00:00</AccessTokenLifespan>" +
            "<AllowedUsers>patuser</AllowedUsers></AccessTokensSettings>";

        /// <summary>
        /// Field initializers run before the constructor body, so this snapshot predates the users
        /// the constructor adds.
        /// </summary>
        readonly KeptFiles mKept = new KeptFiles(
            ProviderConfiguration.GetUsersFile(), ProviderConfiguration.GetGroupsFile());
    }
}
