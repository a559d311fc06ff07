/*
 * Drives the server's console commands and its loader loops in this test process, beside the
 * collection's started server. Type calls the private static ProcessCommand through reflection
 * with Console.Out swapped for a StringWriter, then reads the exit flag back from the last
 * argument. RunLoader does the same for a whole loop method, with Console.In fed from a string.
 * Tests that run shutdown or a command that stops serving follow it with netrestart, so the shared
 * server serves the next test. RecordingRunner stands in for the system runner so the order of the
 * loops' Init and CleanUp calls can be checked.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

using Codice.CM.Common;
using Codice.CM.Daemon.Worker;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Loader;
using Codice.CM.Server;
using Codice.CM.Server.PerfCounters;
using Xunit;

namespace Server.Tests.Start
{
    // The --console commands, run by the code LaunchConsole runs for each typed line
    // (LoaderApp.ProcessCommand), against the started server: one server per process, so the
    // console loop itself is not started again.
    [Collection("Server")]
    public class ConsoleTests
    {
        /// <summary>
        /// xUnit passes in the one StartedServer shared by every class of the "Server" collection.
        /// </summary>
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
            // The output must hold the expected text, and the command must leave the exit flag
            // false.
            Assert.Contains(expected, Type(command, out bool bExit));
            Assert.False(bExit);
        }

        [Fact]
        public void PerfPrintsACounterThatCleanPerfSetsBackToZero()
        {
            // Logs a write from a tick count 5000 ms back, so the counter's write time is at least
            // 5 seconds.
            BlobPerformance.Counter.LogWriteTime(Environment.TickCount - 5000);

            Assert.Contains("BlobPerformance", Type("perfcounters", out bool bExit));
            Assert.True(WriteSeconds(Type("perf BlobPerformance", out bExit)) >= 5);

            // Spaces around the counter name must still find the counter; otherwise the next
            // check, below 5 seconds, fails.
            Type("cleanperf  BlobPerformance ", out bExit);
            Assert.True(WriteSeconds(Type("perf BlobPerformance", out bExit)) < 5);
        }

        static float WriteSeconds(string perf)
        {
            // Takes the number between "DataObjectWriteTime" and " s". The invariant culture
            // parses a '.' decimal the same on any machine; with no match the group is empty and
            // float.Parse throws.
            return float.Parse(Regex.Match(perf, @"DataObjectWriteTime\s+([0-9.]+) s").Groups[1].Value,
                CultureInfo.InvariantCulture);
        }

        [Theory]
        [InlineData("cleanpermissionscache")]
        [InlineData("reloadusers")]
        [InlineData("netpause")]
        public void AfterTheConsoleCommandAndNetrestartTheServerServesCalls(string command)
        {
            // An eight-character random suffix keeps the name apart from other tests' repositories
            // on the shared server.
            string name = "console" + Guid.NewGuid().ToString("N").Substring(0, 8);
            mServer.Remote<IRepositoryHandler>().CreateRepository(name, RepositoryType.VCS);

            // The command's output is not checked. netrestart runs after each case, so the remote
            // call after it must reach the server whichever command ran.
            Type(command, out bool bExit);
            Type("netrestart", out bExit);

            Assert.Contains(name, mServer.Remote<IRepositoryHandler>()
                .GetRepositoryList(RepositoryType.VCS).Select(r => r.Name));
        }

        [Fact]
        public void CleanJetRewritesTheStorageAndKeepsItsRepositories()
        {
            IRepositoryHandler repositories = mServer.Remote<IRepositoryHandler>();
            string name = "clean" + Guid.NewGuid().ToString("N").Substring(0, 8);
            repositories.CreateRepository(name, RepositoryType.VCS);

            // After the clean, no jet.clean folder may be left under the server's folder.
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
            // The flag that ends the console loop comes back through Type's out parameter; the
            // netrestart after it has the shared server accepting again for later tests.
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
            // An empty organizations.conf in the server's folder is what InitForTesting points the
            // organizations at; the finally's ResetAfterTesting undoes that even when an assertion
            // fails.
            File.WriteAllText(organizations, string.Empty);

            Organizations.InitForTesting(organizations);
            try
            {
                // Arguments are the name, the id 4242 and the owner; the id also names the storage
                // folder org_4242 under jet.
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

        [Fact]
        public void ConsoleModeInitsAnswersStatsAndStopsOnShutdown()
        {
            // LaunchConsole's arguments in order: runner, comm file, pid folder, -1, printer,
            // alert channel. Its typed input is stats, shutdown, help; the output must end with
            // the closing message, so nothing after shutdown prints.
            RecordingRunner runner = new RecordingRunner();
            string commFile = Path.Combine(mServer.Dir, "console-comm");
            string pidPath = Path.Combine(mServer.Dir, "pids");
            File.WriteAllText(commFile, string.Empty);

            string output = RunLoader("LaunchConsole", "stats\nshutdown\nhelp\n", runner, commFile,
                pidPath, -1, new ServerStatsPrinter(new ConsolePrinter()), SilentActiveAlertChannel.Instance);
            Type("netrestart", out bool bExit);

            // Init once and then CleanUp once, with the comm file deleted.
            Assert.Equal("Init CleanUp", runner.Calls);
            Assert.False(File.Exists(commFile));
            // A file named after this process's id, inside the pid folder, holds that id.
            Assert.Equal(Environment.ProcessId.ToString(),
                File.ReadAllText(Path.Combine(pidPath, Environment.ProcessId.ToString())).Trim());
            Assert.Contains("USER STATS", output);
            Assert.EndsWith("No more requests in process, closing" + Environment.NewLine, output);
        }

        [Fact]
        public void SmokeTestModeDeletesTheCommFileAfterInitAndStopsOnTheStopFile()
        {
            RecordingRunner runner = new RecordingRunner();
            string commFile = Path.Combine(mServer.Dir, "smoke-comm");
            string stopFile = Path.Combine(mServer.Dir, "smoke-stop");
            File.WriteAllText(commFile, string.Empty);
            File.WriteAllText(stopFile, string.Empty);
            // Held in a variable the runner's closure keeps alive: a timer nothing holds may be
            // collected before it fires.
            System.Threading.Timer stopper = null;
            // Runs inside Init, where the stop file made before the call must already be gone. A
            // one-shot timer (due after 700 ms, period -1) then writes the stop file again, and
            // that ends the loop.
            runner.OnInit = () =>
            {
                Assert.False(File.Exists(stopFile), "a stop file left from before is removed first");
                stopper = new System.Threading.Timer(_ => File.WriteAllText(stopFile, "stop"), null, 700, -1);
            };

            // Arguments in order: runner, comm file, stop file.
            RunLoader("LaunchSmokeTestMode", string.Empty, runner, commFile, stopFile);
            stopper.Dispose();

            Assert.Equal("Init CleanUp", runner.Calls);
            Assert.False(File.Exists(commFile));
            Assert.False(File.Exists(stopFile));

            // With a null stop file the method throws. Reflection wraps the exception in
            // TargetInvocationException, and its message names --stopfile; only CleanUp is
            // recorded, so Init never ran.
            RecordingRunner noStopFile = new RecordingRunner();
            TargetInvocationException e = Assert.Throws<TargetInvocationException>(() =>
                RunLoader("LaunchSmokeTestMode", string.Empty, noStopFile, commFile, null));
            Assert.Contains("--stopfile", e.InnerException.Message);
            Assert.Equal("CleanUp", noStopFile.Calls);
        }

        [Fact]
        public void DaemonHostInitsTheRunnerWithItsPidFileAndCleansUpWhenTheRunnerStopsIt()
        {
            RecordingRunner runner = new RecordingRunner();
            string pidFile = Path.Combine(mServer.Dir, "daemon", "plasticd.lock");
            bool bPidFileWritten = false;
            runner.OnInit = () => bPidFileWritten = File.Exists(pidFile);

            // The daemon's host runs until the runner calls its stop action, as the shell's
            // shutdown does.
            runner.StopAfterInit = true;
            // Launch returns only after the runner's stop action has run; the pid file exists
            // during Init and is gone by the end.
            DotNetService.Launch(runner, pidFile, false);

            Assert.Equal("Init CleanUp", runner.Calls);
            Assert.True(runner.bInitInSeparateThread);
            Assert.True(bPidFileWritten);
            Assert.False(File.Exists(pidFile));
        }

        /// <summary>
        /// args go straight to the private static method by reflection, so their count and order
        /// must match its parameters. Its exceptions reach the caller wrapped in
        /// TargetInvocationException, and the finally restores Console.In and Console.Out even
        /// then.
        /// </summary>
        static string RunLoader(string method, string input, params object[] args)
        {
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            try
            {
                Console.SetIn(new StringReader(input));
                Console.SetOut(output);
                typeof(LoaderApp).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, args);
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }
            return output.ToString();
        }

        // The runner the loader's loops drive; the started server's own runner is already running.
        class RecordingRunner : ISystemRunner
        {
            /// <summary>
            /// Call names in order, separated by spaces, e.g. "Init CleanUp"; Trim drops the
            /// leading space of the first.
            /// </summary>
            internal string Calls = string.Empty;
            internal Action OnInit;
            internal bool StopAfterInit;
            internal bool bInitInSeparateThread;

            /// <summary>
            /// Records the call and runs the test's hook, then calls the host's stop action at once
            /// if StopAfterInit is set.
            /// </summary>
            public void Init(bool bInitInSeparateThread, Action stopMainLoop)
            {
                Calls = (Calls + " Init").Trim();
                this.bInitInSeparateThread = bInitInSeparateThread;
                OnInit?.Invoke();
                if (StopAfterInit)
                    stopMainLoop();
            }

            public void CleanUp()
            {
                Calls = (Calls + " CleanUp").Trim();
            }
        }

        /// <summary>
        /// ProcessCommand's last parameter is by reference: Invoke copies its final value back into
        /// args, so args[3], which starts false, holds the exit flag after the call.
        /// </summary>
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

        /// <summary>
        /// Writes to Console.Out, which Type and RunLoader point at their StringWriter, so the
        /// stats printer's text lands in the captured output.
        /// </summary>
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
