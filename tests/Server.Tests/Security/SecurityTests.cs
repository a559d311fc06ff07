/*
 * Drives the started server's remote handlers and the LoaderApp command line to check sign-in,
 * ACLs, inheritance, secured paths, access tokens, the umtool user and group subcommands,
 * authtoken, adminpwd and authmodetranslator. Remote calls go through mServer.Remote. Command-line
 * runs go through Capture, which redirects Console around LoaderApp.Main and then restores it; Ok,
 * Umtool and LoaderOutput differ only in how they treat the exit code. Lines turns the captured
 * output into trimmed, non-empty lines for the assertions. Each test gives its repositories a
 * random suffix, since the collection shares one server that keeps what earlier tests created.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Loader;
using Codice.CM.Server;
using Codice.CM.Server.UpProvider;
using Codice.Utils;
using SecurityManager.Tokens;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.Security
{
    /// <summary>
    /// Authentication, permissions, tokens and the security subcommands, from the started
    /// server (NameWorkingMode) and from LoaderApp.Main. The user, group and web admin files
    /// the subcommands write sit in the test bin folder: they are put back after each test.
    /// </summary>
    [Collection("Server")]
    public class SecurityTests : IDisposable
    {
        /// <summary>
        /// The StartedServer comes from the "Server" collection's fixture, so every test in the
        /// collection talks to the same server.
        /// </summary>
        public SecurityTests(StartedServer server)
        {
            mServer = server;
        }

        public void Dispose()
        {
            // Runs after every test, whether it passed or failed, so a failed umtool assertion
            // still leaves the files as they were found.
            mKept.Dispose();
        }

        [Fact]
        public void ACallFromAnUnknownUserIsRefused()
        {
            IRepositoryHandler repositories = mServer.Remote<IRepositoryHandler>();
            // The random six-character suffix keeps the name from matching any user a test
            // creates. The test relies on credentials set on CmCallContext.Current for the remote
            // call that follows.
            CmCallContext.Current.SetCredentials(new Credentials(
                new SEID("nosuchuser" + Guid.NewGuid().ToString("N").Substring(0, 6), false),
                SEIDWorkingMode.NameWorkingMode));

            // Record.Exception returns null when nothing is thrown, so NotNull is what asserts the
            // refusal; the message must also name the user.
            Exception refused = Record.Exception(
                () => repositories.GetRepositoryList(RepositoryType.VCS));

            Assert.NotNull(refused);
            Assert.Contains("nosuchuser", refused.Message);
        }

        [Fact]
        public void AnAclThatDeniesRmRepositoryRefusesTheDeleteUntilItIsRemoved()
        {
            IRepositoryHandler repositories = mServer.Remote<IRepositoryHandler>();
            ISecurityHandler security = mServer.Remote<ISecurityHandler>();
            SEID user = new SEID(Environment.UserName, false);

            RepositoryInfo repository = repositories.CreateRepository(
                "acl" + Guid.NewGuid().ToString("N").Substring(0, 8), RepositoryType.VCS);
            // rmrepository goes in the second permission set, the one the test expects to refuse
            // the delete; the other three sets are empty.
            security.SetPermissions(repository, user, Permissions.NO_PERMISSIONS,
                Permissions.rmrepository, Permissions.NO_PERMISSIONS, Permissions.NO_PERMISSIONS);

            Exception refused = Assert.ThrowsAny<Exception>(
                () => repositories.DeleteRepository(repository.Id));
            Assert.Contains("rmrepository", refused.Message);

            // Removing the user's entry lets the same delete go through, which also removes the
            // repository the test made.
            security.RemovePermissions(repository, user);
            repositories.DeleteRepository(repository.Id);
        }

        [Fact]
        public void AnInheritanceThatClearsThePermissionsLeavesOnlyTheNewParent()
        {
            IBranchHandler branches = mServer.Remote<IBranchHandler>();
            SEID user = new SEID(Environment.UserName, false);
            RepositoryInfo repository = mServer.Remote<IRepositoryHandler>().CreateRepository(
                "inh" + Guid.NewGuid().ToString("N").Substring(0, 8), RepositoryType.VCS);
            BranchInfo main = branches.GetMainBranch(repository.Id);
            BranchInfo task = branches.CreateBranch(new BranchInfo("task") { RepId = repository.Id, ParentBranch = main.Id });
            BranchInfo other = branches.CreateBranch(new BranchInfo("other") { RepId = repository.Id, ParentBranch = main.Id });
            // Each of the three branches first gets a read entry for the current user, so each has
            // stored permissions before the inheritance is changed.
            foreach (BranchInfo branch in new[] { main, task, other })
                mServer.Remote<ISecurityHandler>().SetPermissions(branch, user, Permissions.read,
                    Permissions.NO_PERMISSIONS, Permissions.NO_PERMISSIONS, Permissions.NO_PERMISSIONS);

            // Straight to the ACLs: the handler takes two objects of one owner for the same one.
            SecurityManager.Inheritance inheritance = SecurityManager.SecurityFactory.GetInheritance(0);
            // task first inherits from other with the flag false, then from main with it true. The
            // assertion expects main's ACL to be the only parent left, so the true call must drop
            // other.
            inheritance.AddInheritance(0, Sot(task), Sot(other), false, Guid.Empty, user, "test");
            inheritance.AddInheritance(0, Sot(task), Sot(main), true, Guid.Empty, user, "test");

            SecurityManager.AclStore acls = SecurityManager.AclStore.Get();
            Assert.Equal(new[] { acls.GetAcl(0, Sot(main)).AclId },
                acls.GetAcl(0, Sot(task)).Inheritance.Select(i => i.AclId));
        }

        [Fact]
        public void PermissionsForAnUnknownUserOnAnObjectWithAnInheritedAclAreRefused()
        {
            RepositoryInfo repository = mServer.Remote<IRepositoryHandler>().CreateRepository(
                "unk" + Guid.NewGuid().ToString("N").Substring(0, 8), RepositoryType.VCS);
            BranchInfo main = mServer.Remote<IBranchHandler>().GetMainBranch(repository.Id);

            Exception refused = Record.Exception(() => mServer.Remote<ISecurityHandler>().SetPermissions(
                main, new SEID("nosuchuser", false), Permissions.read,
                Permissions.NO_PERMISSIONS, Permissions.NO_PERMISSIONS, Permissions.NO_PERMISSIONS));

            // refused?.Message passes null when nothing was thrown, which makes Contains fail, so
            // this one check covers both the refusal and the user's name in the message.
            Assert.Contains("nosuchuser", refused?.Message);
            // After the refusal, main's ACL must not be reported as a creator object for main.
            Assert.False(SecurityManager.Inheritance.IsCreatorObject(
                Sot(main), SecurityManager.AclStore.Get().GetAcl(0, Sot(main))));
        }

        [Fact]
        public void PersonalAccessTokensAreRefusedWhileTheServerConfLeavesThemOff()
        {
            ISecurityHandler security = mServer.Remote<ISecurityHandler>();

            // If nothing is thrown, refused is null and the Contains below fails.
            Exception refused = Record.Exception(() => security.CreateAccessToken("ci", TimeSpan.FromHours(1)));

            Assert.Contains("ACCESS_TOKENS_NOT_ENABLED", refused?.Message);
        }

        [Fact]
        public void ASecuredPathIsCreatedListedAndDeleted()
        {
            IRepositoryHandler repositories = mServer.Remote<IRepositoryHandler>();
            ISecurityHandler security = mServer.Remote<ISecurityHandler>();
            RepositoryInfo repository = repositories.CreateRepository(
                "sp" + Guid.NewGuid().ToString("N").Substring(0, 8), RepositoryType.VCS);

            SecuredPathInfo secured = security.CreateSecuredPath(repository.Id, "/secret", "t", null);

            Assert.Equal(new[] { "/secret" }, security.GetAllSecuredPaths(repository.Id).Select(p => p.Path));
            // The owner is the OS user running the tests, as a name SEID, which is the identity
            // these tests use in NameWorkingMode.
            Assert.Equal(new SEID(Environment.UserName, false), security.GetOwner(secured));
            security.DeleteSecuredPath(repository.Id, secured.Id);
            Assert.Empty(security.GetAllSecuredPaths(repository.Id));
        }

        [Fact]
        public void UmtoolCreatesAUserAndAGroupAndListsThem()
        {
            // Each Ok call asserts a zero exit code, so a failing step stops the test there with
            // its arguments and output in the message.
            Ok("createuser", "alice", "alicepwd");
            Ok("cg", "devs");
            Ok("autg", "alice", "devs");

            // The user and group lists are checked with Contains, since the files may hold other
            // entries, while the members of devs are compared exactly.
            Assert.Contains("alice", Lines(LoaderOutput("umtool", "listusers")));
            Assert.Contains("devs", Lines(LoaderOutput("umtool", "lg")));
            Assert.Equal(new[] { "alice" }, Lines(LoaderOutput("umtool", "lmfg", "devs")));
        }

        [Fact]
        public void UmtoolRenamesMovesAndRemovesUsersAndGroups()
        {
            Ok("cu", "bob", "p");
            Ok("cu", "carol", "p");
            Ok("cg", "team");
            Ok("cg", "all");
            Ok("autg", "bob", "team");
            Ok("autg", "carol", "team");
            Ok("agtg", "team", "all");
            // The renames and the password change come after the memberships are set, so the
            // checks below show memberships following the new names: carol and robert in crew, and
            // crew still in all.
            Ok("rnu", "bob", "robert");
            Ok("rng", "team", "crew");
            Ok("passwd", "robert", "new", "new");

            // Sorted so the check does not depend on the order in which lmfg prints members.
            Assert.Equal(new[] { "carol", "robert" },
                Lines(LoaderOutput("umtool", "lmfg", "crew")).OrderBy(n => n));
            Assert.Contains("crew", Lines(LoaderOutput("umtool", "lmfg", "all")));

            // Memberships are removed before the user and the group themselves; afterward robert
            // is the only member left in crew.
            Ok("rmufg", "carol", "crew");
            Ok("rmgfg", "crew", "all");
            Ok("rmu", "carol");
            Ok("rmg", "all");

            Assert.Equal(new[] { "robert" }, Lines(LoaderOutput("umtool", "lmfg", "crew")));
            Assert.DoesNotContain("carol", Lines(LoaderOutput("umtool", "lu")));
            Assert.DoesNotContain("all", Lines(LoaderOutput("umtool", "lg")));
        }

        [Fact]
        public void UmtoolRenamesAGroupWithoutRenamingAMemberWhoseNameEndsLikeIt()
        {
            Ok("cu", "webdev", "p");
            Ok("cg", "dev");
            Ok("autg", "webdev", "dev");
            // Renaming dev must change only the group: webdev ends with dev but must stay as it
            // is.
            Ok("rng", "dev", "ops");

            Assert.Equal(new[] { "webdev" }, Lines(LoaderOutput("umtool", "lmfg", "ops")));
        }

        [Theory]
        [InlineData("cu", "onlyname")]
        [InlineData("cu", "", "pwd")]
        [InlineData("nosuchverb")]
        [InlineData("passwd", "dave", "a", "b")]
        [InlineData("cu", "dave", "again")]
        [InlineData("rmu", "nobodyhere")]
        public void UmtoolRefusesBadArgumentsAndConflictsWithoutChangingTheFiles(params string[] args)
        {
            // dave exists before each case, so "cu dave again" is a duplicate and "passwd dave a
            // b" names a real user with two different values, while "rmu nobodyhere" names no
            // user.
            Ok("cu", "dave", "pwd");
            // The users file text after setup is the baseline; the failing call must leave it
            // exactly equal.
            string users = File.ReadAllText(ProviderConfiguration.GetUsersFile());

            // Umtool returns the exit code without asserting it, and every bad case must give -1.
            Assert.Equal(-1, Umtool(args));
            Assert.Equal(users, File.ReadAllText(ProviderConfiguration.GetUsersFile()));
        }

        [Fact]
        public void UserPasswordModeSignsInWithTheRightPasswordAndRefusesAWrongOne()
        {
            Ok("cu", "erin", "erinpwd");
            string key = TokenSecretKey.Create();
            // The validator and the token creator share a fresh key, so tokens the provider issues
            // validate with the same provider.
            ISEIDProvider provider = UpProvider.BuildAsMainProvider(
                JwtTokenValidator.Build(key, null, null, null, null, null, null),
                new CreatePlasticToken(key, TimeSpan.FromHours(1)), null);

            // GetSEID is given the one-way hash from Hashed, not the plain password.
            SEID signedIn = provider.GetSEID("erin", Hashed("erinpwd"), 0);

            // The returned SEID names the user in Data. ValidateCredentials accepts it and also
            // accepts a SEID that carries the hashed password directly, but reports Invalid for a
            // wrong hash.
            Assert.Equal("erin", signedIn.Data);
            Assert.Equal(TokenValidationResult.Ok, provider.ValidateCredentials(signedIn));
            Assert.Equal(TokenValidationResult.Ok,
                provider.ValidateCredentials(new SEID("erin", false, Hashed("erinpwd"))));
            Assert.Equal(TokenValidationResult.Invalid,
                provider.ValidateCredentials(new SEID("erin", false, Hashed("bad"))));
            // GetSEID throws CmException both for a wrong password and for a user that was never
            // created.
            Assert.Throws<CmException>(() => provider.GetSEID("erin", Hashed("bad"), 0));
            Assert.Throws<CmException>(() => provider.GetSEID("nobody", Hashed("erinpwd"), 0));
        }

        [Fact]
        public void AuthtokenKeySignsTokensThatValidateUntilTheyExpire()
        {
            // authtoken prints a new secret key, taken from the first output line.
            string key = Lines(LoaderOutput("authtoken"))[0];
            CreatePlasticToken create = new CreatePlasticToken(key, TimeSpan.FromHours(1));
            JwtTokenValidator validator = JwtTokenValidator.Build(key, null, null, null, null, null, null);

            SEID fresh = create.CreateWithDefaultExpiration("frank", null, "UP", DateTimeOffset.UtcNow);
            // Issued two hours ago with a one-minute lifetime, this token expired about 119
            // minutes before the check.
            SEID expired = create.CreateWithCustomExpiration(
                "frank", null, "UP", DateTimeOffset.UtcNow.AddHours(-2), TimeSpan.FromMinutes(1));
            // Signed with a different key, so the validator built on key must report it as Invalid
            // rather than Expired.
            SEID foreign = new CreatePlasticToken(TokenSecretKey.Create(), TimeSpan.FromHours(1))
                .CreateWithDefaultExpiration("frank", null, "UP", DateTimeOffset.UtcNow);

            Assert.Equal(TokenValidationResult.Ok, validator.Validate(fresh.Password, out _));
            Assert.Equal(TokenValidationResult.Expired, validator.Validate(expired.Password, out _));
            Assert.Equal(TokenValidationResult.Invalid, validator.Validate(foreign.Password, out _));
            // A string that is not a token at all gives UnknownFormat.
            Assert.Equal(TokenValidationResult.UnknownFormat, validator.Validate("plain", out _));
        }

        [Fact]
        public void AdminpwdSetsThePasswordTheWebAdminAsksFor()
        {
            // With no web admin configuration file, the login page redirects to registration.
            File.Delete(ConfigFiles.DefaultWebAdminConfFile);
            Assert.Contains("/account/register", LoginRedirect());

            // adminpwd stores the password given by --pwd; after that the login page answers 200
            // and LoginRedirect returns null.
            Assert.Equal(0, LoaderApp.Main(new[] { "adminpwd", "--pwd=adminsecret" }));

            Assert.Null(LoginRedirect());
            // Without --pwd the subcommand must fail with a nonzero code.
            Assert.NotEqual(0, LoaderApp.Main(new[] { "adminpwd" }));
        }

        // listusers and updateusers load the storage named by jet.conf into the process's data
        // layer, which would replace the started server's: only the checks made before that run.
        [Theory]
        [InlineData("listusers", "extra")]
        [InlineData("updateusers", "/nonexistent/translations")]
        public void AuthmodetranslatorRefusesBadArgumentsAndMissingFiles(params string[] args)
        {
            // authmodetranslator is put in front, so the cases run as "authmodetranslator
            // listusers extra" and "authmodetranslator updateusers /nonexistent/translations", and
            // both must exit with 1.
            Assert.Equal(1, LoaderApp.Main(new[] { "authmodetranslator" }.Concat(args).ToArray()));
        }

        /// <summary>
        /// Runs umtool and returns its exit code without asserting it. The output is captured and
        /// dropped.
        /// </summary>
        static int Umtool(params string[] args)
        {
            int result = 0;
            Capture(null, () => result = LoaderApp.Main(new[] { "umtool" }.Concat(args).ToArray()));
            return result;
        }

        /// <summary>
        /// Runs umtool and asserts a zero exit code, with the arguments and captured output in the
        /// failure message, for example "cg devs: " followed by what umtool printed.
        /// </summary>
        internal static void Ok(params string[] args)
        {
            int result = 0;
            string output = Capture(null,
                () => result = LoaderApp.Main(new[] { "umtool" }.Concat(args).ToArray()));
            Assert.True(result == 0, string.Join(" ", args) + ": " + output);
        }

        static string LoaderOutput(params string[] args)
        {
            // Runs LoaderApp with the arguments as given, with no "umtool" prefix, and returns its
            // output; the exit code must be zero.
            return LoaderOutputWithInput(null, args);
        }

        static string LoaderOutputWithInput(string input, params string[] args)
        {
            // The exit-code assertion runs inside Capture, so if it fails the console is put back
            // before the failure propagates.
            return Capture(input, () => Assert.Equal(0, LoaderApp.Main(args)));
        }

        /// <summary>
        /// Console is process-wide, so Out, and In when input is given, are swapped for the run and
        /// restored in finally even if action throws. If it throws, the captured output is lost
        /// with the exception.
        /// </summary>
        static string Capture(string input, Action action)
        {
            TextWriter oldOut = Console.Out;
            TextReader oldIn = Console.In;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            if (input != null)
                Console.SetIn(new StringReader(input));
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
            }
            return output.ToString();
        }

        static string[] Lines(string output)
        {
            // Trimming also drops a trailing '\r', so "alice\r\n\ndevs\n" gives ["alice", "devs"].
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        static string Hashed(string password)
        {
            // The tests pass this one-way form, never the plain text, to the user/password
            // provider, both to sign in and inside SEIDs.
            return CryptoServices.GetOneWayCipherPassword(password, false);
        }

        static SOTRepObject Sot(BranchInfo branch)
        {
            // The ACL lookups key on the repository id and object id, so two calls for the same
            // branch reach the same ACL.
            return new SOTRepObject(branch.RepId, branch.Id);
        }

        string LoginRedirect()
        {
            // Redirects are not followed, so the Location of a 3xx answer can be read; the call
            // blocks on Result.
            using (HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                HttpResponseMessage response = client.GetAsync(
                    "http://127.0.0.1:" + mServer.WebAdminPort + "/account/login").Result;
                // A 200 means the login page is served as is. Otherwise the lower-cased Location
                // is returned, or null if the answer has none.
                if (response.StatusCode == HttpStatusCode.OK)
                    return null;
                return response.Headers.Location?.ToString().ToLowerInvariant();
            }
        }

        readonly StartedServer mServer;
        /// <summary>
        /// Initialized when xUnit builds the instance for each test, so the three files are read
        /// before the test body can change them.
        /// </summary>
        readonly KeptFiles mKept = new KeptFiles(
            ProviderConfiguration.GetUsersFile(), ProviderConfiguration.GetGroupsFile(),
            ConfigFiles.DefaultWebAdminConfFile);
    }
}
