using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using Codice.CM.Loader;
using Xunit;

namespace Server.Tests.Start
{
    // The subcommands as LoaderApp.Main runs them, in the test process, beside the started server
    // (the shell attaches to it). The .conf files they write in the server's folder are put back.
    [Collection("Server")]
    public class SubcommandTests
    {
        public SubcommandTests(StartedServer server)
        {
            mServer = server;
        }

        [Fact]
        public void ConfigureWritesServerConfAndNetworkConf()
        {
            int port = StartedServer.FreePort();

            using (KeepFiles("server.conf", "network.conf", "plasticd.lic"))
            {
                Assert.Equal(0, Run(string.Empty, out string output, "configure",
                    "--language=en", "--workingmode=NameWorkingMode", "--port=" + port));

                Assert.Contains("<WorkingMode>NameWorkingMode</WorkingMode>", Read("server.conf"));
                Assert.Contains(port.ToString(), Read("network.conf"));
            }
        }

        [Theory]
        [InlineData("--port=notaport")]
        [InlineData("--port=8087", "--unknown=1")]
        public void ConfigureRejectsWrongOptionsAndWritesNothing(params string[] options)
        {
            using (KeepFiles("server.conf", "network.conf", "plasticd.lic"))
            {
                string network = Read("network.conf");
                List<string> args = new List<string> {
                    "configure", "--language=en", "--workingmode=NameWorkingMode" };
                args.AddRange(options);

                Assert.Equal(-1, Run(string.Empty, out string output, args.ToArray()));
                Assert.Equal(network, Read("network.conf"));
            }
        }

        [Fact]
        public void GetSecurityConfigPrintsTheConfigOfTheChosenWorkingMode()
        {
            Assert.Equal(0, Run("1\n", out string output, "getsecurityconfig"));
            Assert.Contains("1. NameWorkingMode", output);
            Assert.EndsWith("::389:::" + Environment.NewLine, output);
        }

        [Fact]
        public void ShellSendsTheTypedCommandsToTheStartedServer()
        {
            StringWriter output = new StringWriter();
            ShellInput input = new ShellInput(output, mServer.Port,
                "gcinfo", "nosuchcommand", "exit");

            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            int result;
            try
            {
                Console.SetIn(input);
                Console.SetOut(output);
                result = LoaderApp.Main(new[] { "shell" });
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }

            Assert.Equal(0, result);
            Assert.Contains(Environment.MachineName + ":" + mServer.Port + "> ", output.ToString());
            Assert.Contains("Gen0", output.ToString());
            Assert.Contains("'nosuchcommand' is not recognized as a server command", output.ToString());
        }

        [Fact]
        public void AuthTokenPrintsANewTokenKey()
        {
            Assert.Equal(0, Run(string.Empty, out string output, "authtoken"));
            Assert.Matches("<TokenPrivateKey>[A-Za-z0-9+/=]{40,}</TokenPrivateKey>", output);
        }

        [Fact]
        public void AdminPwdStoresThePasswordInWebAdminConf()
        {
            using (KeepFiles("webadmin.conf"))
            {
                Assert.Equal(-1, Run(string.Empty, out string usage, "adminpwd"));
                Assert.Contains("plasticd adminpwd --pwd=", usage);

                string before = File.Exists(Path.Combine(Bin, "webadmin.conf")) ? Read("webadmin.conf") : null;
                Assert.Equal(0, Run(string.Empty, out string output, "adminpwd", "--pwd=secret1"));
                Assert.NotEqual(before, Read("webadmin.conf"));
                Assert.DoesNotContain("secret1", Read("webadmin.conf"));
            }
        }

        [Fact]
        public void UmToolCreatesAUserThatItThenLists()
        {
            using (KeepFiles("users.conf", "groups.conf"))
            {
                Assert.Equal(0, Run(string.Empty, out string created, "umtool", "cu", "maria", "secret"));
                Assert.Equal(0, Run(string.Empty, out string output, "umtool", "lu"));
                Assert.Contains("maria", output);

                Assert.Equal(-1, Run(string.Empty, out string unknown, "umtool", "nosuchcommand"));
                Assert.Contains("nosuchcommand", unknown);
            }
        }

        [Fact]
        public void JetToolReadsTheStartedServersStorage()
        {
            Assert.Equal(1, Run(string.Empty, out string usage, "jettool"));
            Assert.Contains("Available commands", usage);

            Assert.Equal(0, Run(string.Empty, out string output, "jettool", "listseids",
                Path.Combine(mServer.Dir, "jet", "repositories", "seids.dat")));
            Assert.Contains("EVERY_USER_OR_GROUP", output);
        }

        [Fact]
        public void AuthModeTranslatorShowsItsUsage()
        {
            Assert.Equal(1, Run(string.Empty, out string output, "authmodetranslator"));
            Assert.Contains("listusers", output);
        }

        [Fact]
        public void JetConvertShowsItsUsage()
        {
            Assert.Equal(0, Run(string.Empty, out string output, "jetconvert"));
            Assert.Contains("plasticd jetconvert upload --cloudconf=", output);
        }

        [Fact]
        public void UpgradeConfMovesTheRemotingPortToNetworkConf()
        {
            using (KeepFiles("network.conf", "loader.log.conf", "remoting.conf",
                "network.conf.old.bkp", "loader.log.conf.old.bkp", "remoting.conf.old.bkp"))
            {
                int port = StartedServer.FreePort();
                File.WriteAllText(Path.Combine(Bin, "remoting.conf"),
                    "<configuration><system.runtime.remoting><application><channels>\n" +
                    "<channel ref=\"tcp\" port=\"" + port + "\" />\n" +
                    "</channels></application></system.runtime.remoting></configuration>\n");

                Assert.Equal(0, Run(string.Empty, out string output, "upgradeconf"));
                Assert.Contains(port.ToString(), Read("network.conf"));
            }
        }

        [Fact]
        public void TheLoaderStopsWithExitCode1OnALeftoverSqlConfigOrANonNumericSleep()
        {
            Assert.Equal(1, Run(string.Empty, out string sql, "--dbconffile=db.conf"));
            Assert.Equal(1, Run(string.Empty, out string sleep, "--sleep=soon", "authtoken"));
            Assert.Contains("soon", sleep);
        }

        internal static int Run(string input, out string output, params string[] args)
        {
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            StringWriter writer = new StringWriter();
            try
            {
                Console.SetIn(new StringReader(input));
                Console.SetOut(writer);
                return LoaderApp.Main(args);
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
                output = writer.ToString();
            }
        }

        static string Bin { get { return AppContext.BaseDirectory; } }

        static string Read(string file)
        {
            return File.ReadAllText(Path.Combine(Bin, file));
        }

        // Puts the files back as they were (or deletes them if there were none) on Dispose.
        static IDisposable KeepFiles(params string[] files)
        {
            Dictionary<string, byte[]> kept = new Dictionary<string, byte[]>();
            foreach (string file in files)
            {
                string path = Path.Combine(Bin, file);
                kept[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
            return new Restore(kept);
        }

        sealed class Restore : IDisposable
        {
            internal Restore(Dictionary<string, byte[]> kept) { mKept = kept; }

            public void Dispose()
            {
                foreach (KeyValuePair<string, byte[]> file in mKept)
                {
                    if (file.Value == null)
                        File.Delete(file.Key);
                    else
                        File.WriteAllBytes(file.Key, file.Value);
                }
            }

            readonly Dictionary<string, byte[]> mKept;
        }

        // Console input of the shell: when other servers' channels are listed too, it answers
        // the server menu with the number of the started server; then it types the commands.
        sealed class ShellInput : TextReader
        {
            internal ShellInput(StringWriter output, int port, params string[] lines)
            {
                mOutput = output;
                mPort = port;
                mLines = new Queue<string>(lines);
            }

            public override string ReadLine()
            {
                Match choice = Regex.Match(mOutput.ToString(), @"(\d+)\. [^\r\n]*:" + mPort + @"\r?\n");
                if (choice.Success && !mbChosen)
                {
                    mbChosen = true;
                    return choice.Groups[1].Value;
                }
                return mLines.Count > 0 ? mLines.Dequeue() : null;
            }

            readonly StringWriter mOutput;
            readonly int mPort;
            readonly Queue<string> mLines;
            bool mbChosen;
        }

        readonly StartedServer mServer;
    }
}
