using System;
using System.IO;
using System.Reflection;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Server.Tests.Start;
using Xunit;

using static Server.Tests.Replication.ReplicationTests;

namespace Server.Tests.Replication
{
    [Collection("Server")]
    public class OrganizationTests
    {
        // A cloud server in multi-organization mode: organizations.conf and the cloud folder in its
        // own folder, usage gathered every second.
        internal static SecondServer NewCloudServer(string extraConf = "")
        {
            string dir = Path.Combine(Path.GetTempPath(), "orgs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "organizations.conf"), string.Empty);
            return new SecondServer(
                serverConf:
                    "<ServerType>Cloud2</ServerType>" +
                    "<OrganizationsConfigFilePath>" + Path.Combine(dir, "organizations.conf") + "</OrganizationsConfigFilePath>" +
                    "<CloudConfigPath>" + Path.Combine(dir, "cloud") + "</CloudConfigPath>" +
                    "<CloudUsageUpdateFrequencyTimeSpan>00:00:01</CloudUsageUpdateFrequencyTimeSpan>" +
                    extraConf);
        }

        [Fact]
        public void AnOrganizationIsCreatedAndItsUsageCounted()
        {
            using (SecondServer cloud = NewCloudServer())
            {
                string output = Console(cloud, "createorganization", "acme", "7", "owner");
                Assert.Contains("created successfully", output);

                RepositoryInfo rep = InOrganization("acme", () =>
                    Remote<IRepositoryHandler>(cloud.Port).CreateRepository(NewName("org"), RepositoryType.VCS));
                Assert.Contains(InOrganization("acme", () =>
                    Remote<IRepositoryHandler>(cloud.Port).GetRepositoryList(RepositoryType.VCS)), r => r.Name == rep.Name);

                // The usage monitor gathers what the storage counted for the organization.
                dynamic usage = null;
                for (int i = 0; i < 100 && (usage == null || usage.RepositoryUsages.Count == 0); i++)
                {
                    Thread.Sleep(200);
                    usage = Internal(cloud, "Codice.CM.Server.Cloud.UsagePerRepositoryFile",
                        "GetOrganizationUsage", 7u);
                }
                Assert.Equal(1, usage.RepositoryUsages.Count);
                Assert.True(usage.RepositoryUsages[0].BranchesCount >= 1u);
                Assert.True(usage.RepositoryUsages[0].ChangesetsCount >= 1u);
            }
        }

        static object Internal(SecondServer server, string type, string method, params object[] args)
        {
            return server.Assembly.GetType(type).GetMethod(
                method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
        }

        // The loader's console command, as typed at the server's console.
        static string Console(SecondServer server, params string[] args)
        {
            MethodInfo command = server.Assembly.GetType("Codice.CM.Loader.LoaderApp").GetMethod(
                "TryCreateOrganization", BindingFlags.NonPublic | BindingFlags.Static);
            TextWriter stdout = System.Console.Out;
            StringWriter output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                command.Invoke(null, new object[] { args });
            }
            finally
            {
                System.Console.SetOut(stdout);
            }
            return output.ToString();
        }

        static T InOrganization<T>(string organization, Func<T> call)
        {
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
