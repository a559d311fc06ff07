/*
 * Tests a cloud server in multi-organization mode. Each test runs it as a separate SecondServer
 * with its own folder and organizations.conf. Organizations are created by invoking the loader's
 * console command through reflection and capturing what it writes to the console. Remote calls go
 * through handlers whose call context names the organization, and read-only switches go through
 * the server's shell channel. InOrganization sets that context around one call and clears it
 * afterwards, so every organization-scoped call is made inside it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.Shell;
using Codice.CM.Server.WatchDog;
using PlasticPipe;
using Server.Tests.Start;
using Xunit;

using static Server.Tests.Replication.ReplicationTests;

namespace Server.Tests.Replication
{
    /// <summary>
    /// Shares the "Server" collection, so it doesn't run in parallel with the other server tests.
    /// </summary>
    [Collection("Server")]
    public class OrganizationTests
    {
        // A cloud server in multi-organization mode: organizations.conf and the cloud folder in its
        // own folder, usage gathered every second.
        internal static SecondServer NewCloudServer(string organizationsConf = "")
        {
            // A unique folder keeps each cloud server's configuration apart.
            string dir = Path.Combine(Path.GetTempPath(), "orgs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The organizations file is written even when its content is empty, the default.
            File.WriteAllText(Path.Combine(dir, "organizations.conf"), organizationsConf);
            // Usage is gathered every second, which keeps the polling loop below short.
            return new SecondServer(
                serverConf:
                    "<ServerType>Cloud2</ServerType>" +
                    "<OrganizationsConfigFilePath>" + Path.Combine(dir, "organizations.conf") + "</OrganizationsConfigFilePath>" +
                    "<CloudConfigPath>" + Path.Combine(dir, "cloud") + "</CloudConfigPath>" +
                    "<CloudUsageUpdateFrequencyTimeSpan>00:00:01</CloudUsageUpdateFrequencyTimeSpan>");
        }

        [Fact]
        public void AnOrganizationIsCreatedAndItsUsageCounted()
        {
            using (SecondServer cloud = NewCloudServer())
            {
                // The arguments are the name, 7 and an owner; the same 7 is later passed to
                // GetOrganizationUsage as a uint.
                string output = Console(cloud, "createorganization", "acme", "7", "owner");
                Assert.Contains("created successfully", output);

                // The repository is created in acme's context and must then appear in acme's
                // repository list.
                RepositoryInfo rep = InOrganization("acme", () => NewRepository(cloud, "acme"));
                Assert.Contains(InOrganization("acme", () =>
                    Remote<IRepositoryHandler>(cloud, "acme").GetRepositoryList(RepositoryType.VCS)), r => r.Name == rep.Name);

                // The usage monitor gathers what the storage counted for the organization; the
                // repository's first revision, branch and changeset may reach it in separate runs.
                dynamic usage = null;
                // Polls up to 100 times, 200 ms apart (about 20 seconds), until one repository
                // shows nonzero branch and changeset counts. The result is dynamic because its
                // type is found only through reflection, so its properties are resolved at run
                // time.
                for (int i = 0; i < 100 && (usage == null || usage.RepositoryUsages.Count == 0 ||
                    usage.RepositoryUsages[0].BranchesCount == 0u || usage.RepositoryUsages[0].ChangesetsCount == 0u); i++)
                {
                    Thread.Sleep(200);
                    usage = Internal(cloud, "Codice.CM.Server.Cloud.UsagePerRepositoryFile",
                        "GetOrganizationUsage", 7u);
                }
                // Exactly one repository is counted, while the counts are only required to be at
                // least one.
                Assert.Equal(1, usage.RepositoryUsages.Count);
                Assert.True(usage.RepositoryUsages[0].BranchesCount >= 1u);
                Assert.True(usage.RepositoryUsages[0].ChangesetsCount >= 1u);
            }
        }

        /// <summary>
        /// Invokes a public or non-public static method of a type from the server's assembly; the
        /// target is null because the method is static.
        /// </summary>
        static object Internal(SecondServer server, string type, string method, params object[] args)
        {
            return server.Assembly.GetType(type).GetMethod(
                method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
        }

        [Fact]
        public void OrganizationsThatCannotBeCreatedOrUsedAreRefused()
        {
            // The configuration lists an organization "off", which the test later expects to be
            // refused as disabled.
            using (SecondServer cloud = NewCloudServer("off:8:disabled\n"))
            {
                // The name alone, without its other arguments, gets the usage text.
                Assert.Contains("FAILED. Usage", Console(cloud, "createorganization", "acme"));
                Assert.Contains("created successfully", Console(cloud, "createorganization", "acme", "7", "owner"));
                // A second creation is refused when it reuses the name with another number, or the
                // number with another name.
                Assert.Contains("Error:", Console(cloud, "createorganization", "acme", "9", "owner"));
                Assert.Contains("Error:", Console(cloud, "createorganization", "other", "7", "owner"));

                // Refused returns the message of the exception the call must throw.
                Assert.Contains("ORGANIZATION_IS_DISABLED", Refused(cloud, "off"));
                // An unknown organization fails the call context: the server closes the connection.
                Assert.NotNull(Refused(cloud, "nowhere"));
            }
        }

        // Switched from the server's shell: only the organization's writes are refused, and the
        // server's own read-only mode goes before it.
        [Fact]
        public void AWriteInAReadOnlyOrganizationIsRefused()
        {
            using (SecondServer cloud = NewCloudServer())
            {
                Console(cloud, "createorganization", "acme", "7", "owner");
                Console(cloud, "createorganization", "beta", "8", "owner");
                // One repository in each organization, so a switch on acme can be seen to leave
                // beta alone.
                RepositoryInfo acme = InOrganization("acme", () => NewRepository(cloud, "acme"));
                RepositoryInfo beta = InOrganization("beta", () => NewRepository(cloud, "beta"));

                Assert.Contains("Read-only mode enabled", Shell(cloud, "organization-readonly enable acme"));
                // ResetDate is a write, so it is refused once acme is read-only.
                Exception error = Assert.ThrowsAny<Exception>(() => InOrganization("acme", () => ResetDate(cloud, "acme", acme)));
                Assert.Contains("ORGANIZATION_READONLY_ENABLED", error.Message);
                // Beta's write still succeeds.
                InOrganization("beta", () => ResetDate(cloud, "beta", beta));

                // The server's read-only mode is checked first.
                Assert.Contains("Read-only mode enabled", Shell(cloud, "server-readonly enable"));
                error = Assert.ThrowsAny<Exception>(() => InOrganization("acme", () => ResetDate(cloud, "acme", acme)));
                Assert.Contains("The server is in read-only mode", error.Message);
                Assert.Contains("Read-only mode disabled", Shell(cloud, "server-readonly disable"));

                // After acme is switched back, its write succeeds again.
                Assert.Contains("Read-only mode disabled", Shell(cloud, "organization-readonly disable acme"));
                InOrganization("acme", () => ResetDate(cloud, "acme", acme));
            }
        }

        static RepositoryInfo NewRepository(SecondServer server, string organization)
        {
            return Remote<IRepositoryHandler>(server, organization).CreateRepository(NewName("org"), RepositoryType.VCS);
        }

        /// <summary>
        /// Returns true only so the call fits InOrganization's Func&lt;T&gt;.
        /// </summary>
        static bool ResetDate(SecondServer server, string organization, RepositoryInfo rep)
        {
            Remote<IItemHandler>(server, organization).ResetRepositoryDateIfEmpty(rep.Id, (ulong)DateTime.UtcNow.Ticks);
            return true;
        }

        static string Refused(SecondServer server, string organization)
        {
            return Assert.ThrowsAny<Exception>(() => InOrganization(organization, () =>
                Remote<IRepositoryHandler>(server, organization).GetRepositoryList(RepositoryType.VCS))).Message;
        }

        // A command of the server's shell, through the channel the server made in its temp folder.
        static string Shell(SecondServer server, string command)
        {
            // TMPDIR is pointed at the server's tmp folder so ShellChannel finds the channel
            // there. It is restored in finally, even if connecting or reading fails.
            string temp = Environment.GetEnvironmentVariable("TMPDIR");
            Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(server.Dir, "tmp"));
            try
            {
                using (ProcessChannel channel = ShellChannel.Connect(
                    new ShellChannel.ChannelId(Environment.ProcessId.ToString())))
                {
                    ShellChannel.WriteCommand(channel, command);
                    // The response must be read successfully before it is returned.
                    Assert.True(ShellChannel.ReadResponse(channel, out string response));
                    return response;
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("TMPDIR", temp);
            }
        }

        // The loader's console command, as typed at the server's console.
        static string Console(SecondServer server, params string[] args)
        {
            // The command is a private static method of LoaderApp, found by reflection on the
            // server's assembly.
            MethodInfo command = server.Assembly.GetType("Codice.CM.Loader.LoaderApp").GetMethod(
                "TryCreateOrganization", BindingFlags.NonPublic | BindingFlags.Static);
            // Console.Out is swapped for a StringWriter to capture the command's output, and
            // restored in finally.
            TextWriter stdout = System.Console.Out;
            StringWriter output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                // The string array is wrapped in an object array, so it is passed as the method's
                // single parameter rather than spread across several.
                command.Invoke(null, new object[] { args });
            }
            finally
            {
                System.Console.SetOut(stdout);
            }
            return output.ToString();
        }

        // The client's connections are kept per server spec ("org@host:port"); the organization
        // goes to the server with the first call on each.
        static T Remote<T>(SecondServer server, string organization) where T : class
        {
            CmCallContext.Current.SetCredentials(Credentials());
            return ServiceLocator.GetRemoteService<T>(PlasticServer.ParseForTesting(
                organization + "@127.0.0.1:" + server.Port));
        }

        static T InOrganization<T>(string organization, Func<T> call)
        {
            // The organization is set for this call only; finally resets it to null, so later
            // calls on the thread are not scoped to it.
            CmCallContext.Current.SetNewCallContext(organization, Credentials());
            try
            {
                return call();
            }
            finally
            {
                CmCallContext.Current.SetNewCallContext(null, Credentials());
            }
        }
    }
}
