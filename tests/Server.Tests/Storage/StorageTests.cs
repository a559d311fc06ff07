using System;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Loader;
using Codice.CM.Server;
using Codice.CM.Server.Shell;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.Storage
{
    [Collection("Server")]
    public class StorageTests
    {
        public StorageTests(StartedServer server)
        {
            mServer = server;
        }

        [Fact]
        public void DataWrittenThroughTheHandlersIsInTheJetFilesAfterTheDatalayerReloads()
        {
            RepositoryInfo rep = CreateRepository("stor");

            IBranchHandler branches = mServer.Remote<IBranchHandler>();
            BranchInfo main = branches.GetMainBranch(rep.Id);
            BranchInfo child = branches.CreateBranch(new BranchInfo("task1")
            {
                RepId = rep.Id, ParentBranch = main.BranchId, Changeset = 0, Comment = "a task"
            });

            WithJetConf(string.Empty, () =>
            {
                BranchInfo read = mServer.Remote<IBranchHandler>().GetBranchInfoByName(rep.Id, "/main/task1");
                Assert.Equal(child.BranchId, read.BranchId);
                Assert.Equal("a task", read.Comment);
            });
            Assert.True(File.Exists(Path.Combine(JetDir, "rep_" + rep.Id.Id, "branches", "names.dat")));
        }

        [Fact]
        public void VerifyJetIntegrityFromTheShellReportsAZeroedRowOnlyOnceTheFileIsCorrupt()
        {
            RepositoryInfo rep = CreateRepository("verify");
            string report = Path.Combine(mServer.Dir, "verify-" + rep.Id.Id + ".txt");
            string command = "verify-jet-integrity 0 " + rep.Id.Id + " " + report;

            string branchesFile = Path.Combine(JetDir, "rep_" + rep.Id.Id, "branches", "branches.dat");

            Assert.DoesNotContain(branchesFile, Shell(command));

            ZeroRows(branchesFile);

            Assert.Contains("ZeroedStruct;" + branchesFile + ";10", Shell(command));
            Assert.Contains("ZeroedStruct;" + branchesFile + ";10", File.ReadAllText(report));
        }

        // Runs the "shell" subcommand against the started server (this process's channel) and
        // returns what it printed.
        static string Shell(string command)
        {
            ShellChannel.PurgeInactiveChannels();
            var channels = ShellChannel.GetAllChannels();
            int index = channels.FindIndex(c => c.Get() == Environment.ProcessId.ToString());
            string input = (channels.Count > 1 ? (index + 1) + "\n" : string.Empty) + command + "\nexit\n";

            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            try
            {
                Console.SetIn(new StringReader(input));
                Console.SetOut(output);
                Assert.Equal(0, LoaderApp.Main(new[] { "shell" }));
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }
            return output.ToString();
        }

        // Zeroes the rows of a memory-mapped .dat file: header of version (2 bytes) and used
        // length (8 bytes), then the rows.
        static void ZeroRows(string path)
        {
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                BinaryReader reader = new BinaryReader(file);
                file.Position = 2;
                long length = reader.ReadInt64();
                file.Write(new byte[length - 10], 0, (int)(length - 10));
            }
        }

        string JetDir { get { return Path.Combine(mServer.Dir, "jet"); } }

        // Reloads the datalayer from the shipped jet.conf pointed at the server's storage folder,
        // plus the given lines; then puts back the file and the storage the start set up.
        void WithJetConf(string lines, Action action)
        {
            string confPath = ServerConf.Get().GetFsConfFilePath();
            string original = File.ReadAllText(confPath);
            try
            {
                File.WriteAllText(confPath, original + "basepath=" + JetDir + "\n" + lines);
                Datalayer.Reload(SilentActiveAlertChannel.Instance);
                action();
            }
            finally
            {
                File.WriteAllText(confPath, original);
                Datalayer.SetDatalayerParameters(JetDir, null, null, SilentActiveAlertChannel.Instance);
            }
        }

        RepositoryInfo CreateRepository(string prefix)
        {
            return mServer.Remote<IRepositoryHandler>().CreateRepository(
                prefix + Guid.NewGuid().ToString("N").Substring(0, 8), RepositoryType.VCS);
        }

        readonly StartedServer mServer;
    }
}
