using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Loader;
using Codice.CM.Server;
using Codice.CM.Server.UpProvider;
using Codice.Utils;
using PlasticPipe;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.Security
{
    /// <summary>
    /// Personal access tokens on a second server in user/password mode with tokens switched on:
    /// its users are the users.conf beside the server's assembly, which umtool writes.
    /// </summary>
    [Collection("Server")]
    public class AccessTokenTests : IDisposable
    {
        public AccessTokenTests()
        {
            foreach (string file in mSavedFiles)
                mSaved[file] = File.Exists(file) ? File.ReadAllText(file) : null;
            Umtool("cu", "patuser", "patpwd");
            Umtool("cu", "other", "otherpwd");
        }

        public void Dispose()
        {
            foreach (string file in mSavedFiles)
            {
                if (mSaved[file] == null)
                    File.Delete(file);
                else
                    File.WriteAllText(file, mSaved[file]);
            }
        }

        [Fact]
        public void APersonalAccessTokenIsIssuedUsedAndRefusedOnceRevoked()
        {
            using (SecondServer server = new SecondServer(TokensOn, UpMode))
            {
                SEID signedIn = SignIn(server.Port, "patuser", "patpwd");
                ISecurityHandler security = Remote<ISecurityHandler>(server.Port, signedIn);

                AccessTokenInfo info = security.CreateAccessToken("ci", TimeSpan.FromDays(1));
                SEID token = security.RevealAccessToken(info.Id);

                Assert.NotEqual(signedIn.Password, token.Password);
                Assert.Equal("patuser", WithToken<ISecurityHandler>(server.Port, token)
                    .GetNameFromSEID(new SEID("patuser", false)));
                // A token issued from an access token cannot issue more.
                Assert.Contains("SECURITY_CANT_CREATE_ACCESS_TOKEN", Record.Exception(
                    () => WithToken<ISecurityHandler>(server.Port, token).CreateAccessToken("x", null))?.Message);

                security = Remote<ISecurityHandler>(server.Port, signedIn);
                security.RevokeAccessToken(info.Id);
                Assert.Contains("SECURITY_ACCESS_TOKEN_DOES_NOT_EXIST",
                    Record.Exception(() => security.RevealAccessToken(info.Id))?.Message);
            }
        }

        [Fact]
        public void AnExpiredAccessTokenIsNotRevealedNorRenewed()
        {
            using (SecondServer server = new SecondServer(TokensOn, UpMode))
            {
                SEID signedIn = SignIn(server.Port, "patuser", "patpwd");
                ISecurityHandler security = Remote<ISecurityHandler>(server.Port, signedIn);
                AccessTokenInfo info = security.CreateAccessToken("short", TimeSpan.FromSeconds(2));
                SEID token = security.RevealAccessToken(info.Id);

                System.Threading.Thread.Sleep(3000);

                Assert.Contains("SECURITY_ACCESS_TOKEN_EXPIRED",
                    Record.Exception(() => security.RevealAccessToken(info.Id))?.Message);
                Assert.NotNull(Record.Exception(() => WithToken<ISecurityHandler>(server.Port, token)
                    .GetNameFromSEID(new SEID("patuser", false))));
                Assert.Contains("SECURITY_ACCESS_TOKEN_EXPIRED", Record.Exception(
                    () => Remote<ISecurityHandler>(server.Port, null).GetSEID("patuser", token.Password))?.Message);
            }
        }

        [Fact]
        public void OnlyUsersOnTheAllowListCreateAccessTokensAndOnlyAnAdministratorChangesIt()
        {
            using (SecondServer server = new SecondServer(TokensOn, UpMode))
            {
                ISecurityHandler other = Remote<ISecurityHandler>(
                    server.Port, SignIn(server.Port, "other", "otherpwd"));
                Assert.Contains("SECURITY_CANT_CREATE_ACCESS_TOKEN",
                    Record.Exception(() => other.CreateAccessToken("no", null))?.Message);

                ISecurityHandler security = Remote<ISecurityHandler>(
                    server.Port, SignIn(server.Port, "patuser", "patpwd"));
                Assert.Contains("ACCESS_TOKEN_LIFETIME_EXCEEDS_MAXIMUM", Record.Exception(
                    () => security.CreateAccessToken("long", TimeSpan.FromDays(31)))?.Message);
                // A new storage's owner is everybody, which makes nobody its administrator.
                Assert.Contains("ONLY_ADMIN_CAN_EXECUTE_ADMIN_COMMAND", Record.Exception(
                    () => security.AddSeidsToAccessTokenAllowlist(new List<SEID> { new SEID("other", false) }))?.Message);

                Guid id = security.CreateAccessToken("mine", null).Id;
                Assert.Equal(new[] { id }, security.ListAccessTokens(ListAccessTokensOptions.None).Select(t => t.Id));
                Assert.Contains("ONLY_ADMIN_CAN_EXECUTE_ADMIN_COMMAND", Record.Exception(
                    () => security.ListAccessTokens(ListAccessTokensOptions.AllUsers))?.Message);
            }
        }

        static SEID SignIn(int port, string user, string password)
        {
            return Remote<ISecurityHandler>(port, null).GetSEID(
                user, CryptoServices.GetOneWayCipherPassword(password, false));
        }

        // The connection pool resends credentials only when their user or mode changes: calls
        // with a token of the same user go to the server under another name, on a connection of
        // their own.
        static T WithToken<T>(int port, SEID token) where T : class
        {
            CmCallContext.Current.SetCredentials(new Credentials(token, SEIDWorkingMode.UPWorkingMode));
            return ServiceLocator.GetRemoteService<T>(
                PlasticServer.ParseForTesting("localhost:" + port));
        }

        static T Remote<T>(int port, SEID user) where T : class
        {
            CmCallContext.Current.SetCredentials(new Credentials(
                user ?? new SEID(string.Empty, false), SEIDWorkingMode.UPWorkingMode));
            return ServiceLocator.GetRemoteService<T>(
                PlasticServer.ParseForTesting("127.0.0.1:" + port));
        }

        static void Umtool(params string[] args)
        {
            TextWriter output = Console.Out;
            Console.SetOut(TextWriter.Null);
            try
            {
                Assert.Equal(0, LoaderApp.Main(new[] { "umtool" }.Concat(args).ToArray()));
            }
            finally
            {
                Console.SetOut(output);
            }
        }

        // The copied server.conf names its working mode: the second server's is replaced.
        static void UpMode(string dir)
        {
            string conf = Path.Combine(dir, "server.conf");
            File.WriteAllText(conf, File.ReadAllText(conf).Replace(
                "<WorkingMode>NameWorkingMode</WorkingMode>", "<WorkingMode>UPWorkingMode</WorkingMode>"));
        }

        const string TokensOn =
            "<AccessTokensSettings><Enabled>true</Enabled>" +
            "<AccessTokenLifespan>30.00:00:00</AccessTokenLifespan>" +
            "<AllowedUsers>patuser</AllowedUsers></AccessTokensSettings>";

        readonly string[] mSavedFiles = {
            ProviderConfiguration.GetUsersFile(), ProviderConfiguration.GetGroupsFile() };
        readonly System.Collections.Generic.Dictionary<string, string> mSaved =
            new System.Collections.Generic.Dictionary<string, string>();
    }
}
