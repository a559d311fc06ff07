using System;
using System.IO;
using System.Linq;
using System.Reflection;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Loader;
using Codice.CM.Server;
using Xunit;

namespace Server.Tests.Start
{
    // The --console commands, run by the code LaunchConsole runs for each typed line
    // (LoaderApp.ProcessCommand), against the started server: one server per process, so the
    // console loop itself is not started again.
    [Collection("Server")]
    public class ConsoleTests
    {
        public ConsoleTests(StartedServer server)
        {
            mServer = server;
        }

        [Theory]
        [InlineData("help", "'shutdown' performs a controlled stop")]
        [InlineData("gcinfo", "Gen0 GCs count")]
        [InlineData("procinfo", "PROCESS INFO")]
        [InlineData("gc", "Garbage collecting... ")]
        [InlineData("collect", "Garbage collecting... ")]
        [InlineData("stats", "USER STATS")]
        [InlineData("perfcounters", "Available performance counters")]
        [InlineData("showmethodlist", "METHOD CALLS")]
        [InlineData("conns", "CONNECTIONS")]
        [InlineData("perf nosuch counter", "You entered a wrong perf counter")]
        [InlineData("cleanperf nosuch", "You entered a wrong perf counter")]
        [InlineData("cachestats a b", "FAILED. Usage: cachestats")]
        [InlineData("createorganization org", "FAILED. Usage: createorganization")]
        public void ConsoleCommandPrintsItsAnswer(string command, string expected)
        {
            Assert.Contains(expected, Type(command, out bool bExit));
            Assert.False(bExit);
        }

        [Theory]
        [InlineData("cleanpermissionscache")]
        [InlineData("reloadusers")]
        [InlineData("netpause")]
        public void AfterTheConsoleCommandAndNetrestartTheServerServesCalls(string command)
        {
            Type(command, out bool bExit);
            Type("netrestart", out bExit);

            Assert.NotNull(mServer.Remote<IRepositoryHandler>().GetRepositoryList(RepositoryType.VCS));
        }

        [Fact]
        public void CleanJetRewritesTheStorageAndKeepsItsRepositories()
        {
            IRepositoryHandler repositories = mServer.Remote<IRepositoryHandler>();
            string name = "clean" + Guid.NewGuid().ToString("N").Substring(0, 8);
            repositories.CreateRepository(name, RepositoryType.VCS);

            Type("cleanjet", out bool bExit);
            // The clean builds the storage again from jet.conf: the started server's own folder
            // (--dbpath) is set back.
            Datalayer.SetDatalayerParameters(
                Path.Combine(mServer.Dir, "jet"), null, null, SilentActiveAlertChannel.Instance);

            Assert.Contains(name, mServer.Remote<IRepositoryHandler>()
                .GetRepositoryList(RepositoryType.VCS).Select(r => r.Name));
            Assert.False(Directory.Exists(Path.Combine(mServer.Dir, "jet.clean")));
        }

        [Fact]
        public void ShutdownStopsAcceptingAndEndsTheConsoleLoop()
        {
            string output = Type("shutdown", out bool bExit);
            Type("netrestart", out bool bIgnored);

            Assert.True(bExit);
            Assert.Contains("No more requests in process, closing", output);
        }

        [Fact]
        public void CreateOrganizationRegistersItAndCreatesItsStorage()
        {
            string name = "org" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string organizations = Path.Combine(mServer.Dir, "organizations.conf");
            File.WriteAllText(organizations, string.Empty);

            Organizations.InitForTesting(organizations);
            try
            {
                string output = Type("createorganization " + name + " 4242 owner", out bool bExit);

                Assert.Contains("Organization '" + name + "' with id 4242, owner 'owner'", output);
                Assert.Contains(name, File.ReadAllText(organizations));
                Assert.True(Directory.Exists(Path.Combine(mServer.Dir, "jet", "org_4242")));
            }
            finally
            {
                Organizations.ResetAfterTesting();
            }
        }

        static string Type(string command, out bool bExit)
        {
            MethodInfo processCommand = typeof(LoaderApp).GetMethod(
                "ProcessCommand", BindingFlags.NonPublic | BindingFlags.Static);

            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            object[] args = { command, new ServerStatsPrinter(new ConsolePrinter()),
                SilentActiveAlertChannel.Instance, false };
            try
            {
                Console.SetOut(output);
                processCommand.Invoke(null, args);
            }
            finally
            {
                Console.SetOut(oldOut);
            }

            bExit = (bool)args[3];
            return output.ToString();
        }

        class ConsolePrinter : IPrinter
        {
            public void Print(string output, params object[] args)
            {
                Console.WriteLine(output, args);
            }
        }

        readonly StartedServer mServer;
    }
}
