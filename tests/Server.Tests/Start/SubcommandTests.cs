/*
 * Runs the loader's subcommands through LoaderApp.Main in this process: Run feeds Console.In from
 * a string and captures Console.Out. KeepFiles takes a snapshot of files in the bin folder, and
 * its Restore writes them back or deletes them on Dispose, so a subcommand's writes don't reach
 * later tests. Where a subcommand resets process-wide state of the started server (its storage
 * parameters, its configuration instance), the test sets that state back in a finally. The shell
 * test reads from ShellInput, which looks at the output printed so far to pick the started server
 * from the menu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Loader;
using Codice.CM.Server;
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

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ConfigureWritesServerConfAndNetworkConf(bool bInteractive)
        {
            int port = StartedServer.FreePort();

            // A file on the list that was missing before the run is deleted afterwards.
            using (KeepFiles("server.conf", "network.conf", "plasticd.lic"))
            {
                // Interactive: edition, language, port, SSL port, working mode, licence token.
                Assert.Equal(0, bInteractive ?
                    Run("1\n1\n" + port + "\n" + (port + 1) + "\n1\n\n", out string asked, "configure") :
                    Run(string.Empty, out string output, "configure",
                        "--language=en", "--workingmode=NameWorkingMode", "--port=" + port));

                // Both modes must leave NameWorkingMode in server.conf and the chosen port in
                // network.conf.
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
                // network.conf's text before the run; a refused run must leave it equal.
                string network = Read("network.conf");
                List<string> args = new List<string> {
                    "configure", "--language=en", "--workingmode=NameWorkingMode" };
                args.AddRange(options);

                // A port that is not a number and an unknown option each make Main return -1.
                Assert.Equal(-1, Run(string.Empty, out string output, args.ToArray()));
                Assert.Equal(network, Read("network.conf"));
            }
        }

        [Theory]
        [InlineData("1\n", "::389:::")]
        [InlineData("3\nldap.local\n\nexample.com\nadmin\nsecret\n2\n", "LDAP:ldap.local:389:admin:")]
        public void GetSecurityConfigPrintsTheConfigOfTheChosenWorkingMode(string answers, string config)
        {
            // The answers are the menu choice and then the mode's questions. In the LDAP case the
            // empty answer stands where 389 shows up in the printed config.
            Assert.Equal(0, Run(answers, out string output, "getsecurityconfig"));
            Assert.Contains("3. LDAPWorkingMode", output);
            Assert.Contains(config, output);
            // The password, typed as "secret", must not appear in the printed config.
            Assert.DoesNotContain(":secret:", output);
        }

        [Fact]
        public void ShellSendsTheTypedCommandsToTheStartedServer()
        {
            StringWriter output = new StringWriter();
            // Commands are typed in order and end with exit so Main returns; ShellInput answers
            // the server menu first if one is printed.
            ShellInput input = new ShellInput(output, mServer.Port,
                "help", "gcinfo", "nosuchcommand", "exit");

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
            // The prompt names this machine and the started server's port.
            Assert.Contains(Environment.MachineName + ":" + mServer.Port + "> ", output.ToString());
            Assert.Contains("Server commands:", output.ToString());
            Assert.Contains("'shutdown' performs a controlled stop", output.ToString());
            Assert.Contains("Gen0", output.ToString());
            Assert.Contains("'nosuchcommand' is not recognized as a server command", output.ToString());
        }

        [Fact]
        public void JetToolReadsTheStartedServersStorage()
        {
            // Without a command, jettool prints its usage and returns 1.
            Assert.Equal(1, Run(string.Empty, out string usage, "jettool"));
            Assert.Contains("Available commands", usage);

            // Reads seids.dat from the started server's own storage.
            Assert.Equal(0, Run(string.Empty, out string output, "jettool", "listseids",
                Path.Combine(mServer.Dir, "jet", "repositories", "seids.dat")));
            Assert.Contains("EVERY_USER_OR_GROUP", output);
        }

        [Fact]
        public void AuthModeTranslatorRenamesTheUsersOfTheStorageThatJetConfNames()
        {
            // The repository is created as the test user, so that user's name is in the storage
            // the copy is taken from.
            mServer.Remote<IRepositoryHandler>().CreateRepository(
                "users" + Guid.NewGuid().ToString("N").Substring(0, 8), RepositoryType.VCS);
            string copy = Path.Combine(mServer.Dir, "translated");
            CopyFolder(Path.Combine(mServer.Dir, "jet"), copy);
            string translations = Path.Combine(mServer.Dir, "translations.txt");
            // The translation file holds a comment line, then old||new pairs; here the test user
            // becomes jdoe.
            File.WriteAllText(translations, "# old||new\n" + Environment.UserName + "||jdoe\n");

            try
            {
                using (KeepFiles("jet.conf"))
                {
                    // The appended basepath line points jet.conf at the copy, so the rename
                    // changes the copy and not the running server's files; KeepFiles puts jet.conf
                    // back.
                    File.AppendAllText(Path.Combine(Bin, "jet.conf"), "\nbasepath=" + copy + "\n");

                    Assert.Equal(0, Run(string.Empty, out string before, "authmodetranslator", "listusers"));
                    Assert.Contains(Environment.UserName, before);

                    Assert.Equal(0, Run(string.Empty, out string updated, "authmodetranslator", "updateusers", translations));
                    Assert.Contains("Updated '" + Environment.UserName + "' -> 'jdoe'.", updated);

                    Assert.Equal(0, Run(string.Empty, out string after, "authmodetranslator", "listusers"));
                    Assert.Contains("jdoe", after);
                }
            }
            finally
            {
                // The subcommand sets up the storage from jet.conf: the started server's is set back.
                Datalayer.SetDatalayerParameters(
                    Path.Combine(mServer.Dir, "jet"), null, null, SilentActiveAlertChannel.Instance);
            }

            // Without an action, authmodetranslator prints its usage, including updateusers, and
            // returns 1.
            Assert.Equal(1, Run(string.Empty, out string usage, "authmodetranslator"));
            Assert.Contains("updateusers <file_path>", usage);
        }

        static void CopyFolder(string source, string destination)
        {
            // The running server may add folders meanwhile: each file's folder is made as it goes.
            Directory.CreateDirectory(destination);
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Each file's path under the destination is its source path with the source folder
                // text replaced by the destination.
                Directory.CreateDirectory(Path.GetDirectoryName(file.Replace(source, destination)));
                File.Copy(file, file.Replace(source, destination));
            }
        }

        [Fact]
        public void JetConvertShowsItsUsage()
        {
            // With no arguments jetconvert prints its usage and returns 0, unlike jettool.
            Assert.Equal(0, Run(string.Empty, out string output, "jetconvert"));
            Assert.Contains("plasticd jetconvert upload --cloudconf=", output);
        }

        [Fact]
        public void JetConvertShrinkRefusesAMissingSourceOrANonEmptyDestination()
        {
            // Neither folder exists at first, so the missing source is refused.
            string source = Path.Combine(mServer.Dir, "shrink", "blobs");
            string destination = Path.Combine(mServer.Dir, "shrink", "out");

            Assert.Equal(1, Run(string.Empty, out string missing, "jetconvert", "shrink",
                "--blobssource=" + source, "--blobsdestination=" + destination));
            Assert.Contains("is not a valid jet 'blobs' directory to shrink", missing);

            // Then both folders exist and the destination holds one file, and the non-empty
            // destination is refused.
            Directory.CreateDirectory(source);
            Directory.CreateDirectory(destination);
            File.WriteAllText(Path.Combine(destination, "left"), string.Empty);
            Assert.Equal(1, Run(string.Empty, out string notEmpty, "jetconvert", "shrink",
                "--blobssource=" + source, "--blobsdestination=" + destination));
            Assert.Contains("is not empty", notEmpty);
        }

        [Fact]
        public void UpgradeConfMovesTheRemotingPortToNetworkConf()
        {
            // The .old.bkp files are kept too, so any backup the upgrade writes is removed
            // afterwards.
            using (KeepFiles("network.conf", "loader.log.conf", "remoting.conf",
                "network.conf.old.bkp", "loader.log.conf.old.bkp", "remoting.conf.old.bkp"))
            {
                int port = StartedServer.FreePort();
                // A remoting.conf with one tcp channel on a free port; after the upgrade that port
                // must appear in network.conf.
                File.WriteAllText(Path.Combine(Bin, "remoting.conf"),
                    "<configuration><system.runtime.remoting><application><channels>\n" +
                    "<channel ref=\"tcp\" port=\"" + port + "\" />\n" +
                    "</channels></application></system.runtime.remoting></configuration>\n");

                Assert.Equal(0, Run(string.Empty, out string output, "upgradeconf"));
                Assert.Contains(port.ToString(), Read("network.conf"));
            }
        }

        [Fact]
        public void WebAdminOpensTheBrowserOnTheConfiguredWebAdminPort()
        {
            // xdg-open, which the subcommand runs, stands here as a script that keeps the URL.
            string dir = Path.Combine(mServer.Dir, "browser");
            string opened = Path.Combine(dir, "opened");
            Directory.CreateDirectory(dir);
            // A shell script named xdg-open writes its first argument to the opened file; the user
            // read and execute bits make it runnable.
            File.WriteAllText(Path.Combine(dir, "xdg-open"), "#!/bin/sh\necho \"$1\" > '" + opened + "'\n");
            File.SetUnixFileMode(Path.Combine(dir, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);

            string path = Environment.GetEnvironmentVariable("PATH");
            // The subcommand reads the server's configuration again: the started server's is set back.
            FieldInfo conf = typeof(ServerConf).GetField("mInstance", BindingFlags.NonPublic | BindingFlags.Static);
            object keptConf = conf.GetValue(null);
            try
            {
                // The script's folder goes first in PATH, so it is found before any other
                // xdg-open.
                Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
                Assert.Equal(0, Run(string.Empty, out string output, "webadmin"));
                // Up to 50 polls 100 ms apart, about 5 seconds, for the script to have run.
                for (int i = 0; i < 50 && !File.Exists(opened); i++)
                    System.Threading.Thread.Sleep(100);

                // ServerConf.Get reads the configuration the subcommand loaded, since the kept one
                // is set back only in the finally.
                Assert.Equal("http://127.0.0.1:" + ServerConf.Get().GetWebAdminToolPort(),
                    File.ReadAllText(opened).Trim());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                conf.SetValue(null, keptConf);
            }
        }

        [Fact]
        public void TheLoaderStopsWithExitCode1OnALeftoverSqlConfigOrANonNumericSleep()
        {
            // A --dbconffile option is refused with 1 and a message about SQL backends; a --sleep
            // value that is not a number gives 1, and the message quotes the value.
            Assert.Equal(1, Run(string.Empty, out string sql, "--dbconffile=db.conf", "--console"));
            Assert.Contains("SQL backends are not supported", sql);
            Assert.Equal(1, Run(string.Empty, out string sleep, "--sleep=soon", "authtoken"));
            Assert.Contains("soon", sleep);
        }

        /// <summary>
        /// Returns Main's result. The captured output is read in the finally, after Console is
        /// restored, so it is set even when Main throws.
        /// </summary>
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
            // Keyed by full path, each entry holding the file's bytes or null for a file that
            // doesn't exist; a name given twice keeps one entry.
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
                    // A null entry means the file was absent when KeepFiles ran, so whatever the
                    // subcommand made is deleted.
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
                // Looks through everything printed so far for a menu line "N. ...:port" ending in
                // a newline, where port is the started server's, and takes N.
                Match choice = Regex.Match(mOutput.ToString(), @"(\d+)\. [^\r\n]*:" + mPort + @"\r?\n");
                // The menu number is given only once. Every other read takes the next queued
                // command, and null once the queue is empty, which ends the input.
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
