using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.WatchDog;
using Newtonsoft.Json;
using PlasticPipe;
using Server.Tests.Start;
using Xunit;

namespace Server.Tests.ServerCore
{
    // The server core's jobs that need a server of their own settings, each reached over the
    // network on a second instance, or the program run as its own process.
    [Collection("Server")]
    public class SecondServerTests
    {
        // The administrator is the repository server's owner: a user with the chgowner permission
        // makes himself the owner, as a client's "set owner of the repository server" does. A
        // server of its own, so the shared one keeps no administrator.
        [Fact]
        public void AdministratorPutsARepositoryInBackupModeWhereItRefusesWrites()
        {
            // A write waits this long for the backup to end before it is refused.
            using (SecondServer server = new SecondServer(serverConf:
                "<BackupFinishTimeoutForWriteOperationsMillis>500</BackupFinishTimeoutForWriteOperationsMillis>"))
            {
                SEID me = new SEID(Environment.UserName, false);
                Remote<ISecurityHandler>(server.Port).SetOwner(new RepositoryServerInfo { ServerName = "127.0.0.1:" + server.Port }, me);
                IRepositoryHandler repositories = Remote<IRepositoryHandler>(server.Port);
                RepositoryInfo rep = repositories.CreateRepository(
                    "adm" + Guid.NewGuid().ToString("N").Substring(0, 8), RepositoryType.VCS);
                IInfoHandler info = Remote<IInfoHandler>(server.Port);

                info.ExecuteAdminCommand("backup enter " + rep.Name);
                string status = info.ExecuteAdminCommand("backup status " + rep.Name);
                Exception refused = Record.Exception(() => repositories.RenameRepository(rep.Id, rep.Name + "x"));
                info.ExecuteAdminCommand("backup leave " + rep.Name);
                repositories.RenameRepository(rep.Id, rep.Name + "y");

                Assert.Equal("active", status);
                Assert.Contains("BACKUP_IN_PROGRESS", Assert.IsAssignableFrom<CmException>(refused).Message);
                Assert.Equal(rep.Name + "y", repositories.GetRepositoryInfo(rep.Id).Name);
            }
        }

        // An instance of a multi-instance server serves the calls other instances forward to it
        // (IForwardHandler, through its trigger interceptor): it answers only for the transactions
        // that run on it.
        [Fact]
        public void ForwardedChangesetLookupIsAnsweredOnlyInATransactionRunningOnTheInstance()
        {
            using (SecondServer instance = new SecondServer(serverConf: "<IsMultiInstanceServer>true</IsMultiInstanceServer>"))
            {
                RepositoryInfo rep = Remote<IRepositoryHandler>(instance.Port).CreateRepository(
                    "fwd" + Guid.NewGuid().ToString("N").Substring(0, 8), RepositoryType.VCS);
                long mainId = Remote<IBranchHandler>(instance.Port).GetMainBranch(rep.Id).Id;
                IItemHandler items = Remote<IItemHandler>(instance.Port);
                long rootRevId = items.GetChangesetTree(rep.Id, 0, "/", TreeOptions.Recursive).RevInfo.Id;
                IForwardHandler forward = Remote<IForwardHandler>(instance.Port);

                try
                {
                    CmCallContext.Current.SetCurrentTransaction(Guid.NewGuid());
                    CheckInResult checkin = items.CheckIn(
                        rep.Id, mainId, rootRevId, new CheckinSource { comment = "in a transaction", parentCset = 0 }, CheckinOptions.None);
                    Assert.Equal(checkin.CreatedChangesetId, forward.TryGetChangesetInfo(rep.Id, checkin.CreatedChangesetId).ChangesetId);

                    CmCallContext.Current.SetCurrentTransaction(Guid.NewGuid());
                    Assert.Null(forward.TryGetChangesetInfo(rep.Id, checkin.CreatedChangesetId));
                }
                finally
                {
                    CmCallContext.Current.CleanCurrentTransaction();
                }
            }
        }

        // The health snapshot the watchdog reads: written every 5 seconds, while the server runs,
        // to hounddog.<pid>.json in the server's temp folder.
        [Fact]
        public void HoundDogSnapshotTellsTheWorkerThreadsAndTheCallsServed()
        {
            using (SecondServer server = new SecondServer(serverConf: "<EnableHoundDogThread>true</EnableHoundDogThread>"))
            {
                Remote<IRepositoryHandler>(server.Port).GetRepositoryList(RepositoryType.VCS);
                string path = Path.Combine(server.Dir, "tmp", "hounddog." + Environment.ProcessId + ".json");

                string snapshot = string.Empty;
                for (int i = 0; i < 150 && !snapshot.Contains("GetRepositoryList"); i++, Thread.Sleep(100))
                    snapshot = File.Exists(path) ? ReadShared(path) : string.Empty;

                HoundDogInfo info = JsonConvert.DeserializeObject<HoundDogInfo>(snapshot);
                Assert.True(info.ThreadsMax > 0);
                Assert.Contains(info.MethodStats, m => m.MethodName.Contains("GetRepositoryList") && m.LastMinRequestCount > 0);
            }
        }

        // The alerts channel the watchdog reads, opened by the start from --alertsin/--alertsout:
        // the program run as its own process raises "Node starting up!" on the Lifecycle topic,
        // then refuses to run without a licence.
        [Fact]
        public void TheStartRaisesItsLifecycleAlertOnTheAlertsChannel()
        {
            string dir = Path.Combine(Path.GetTempPath(), "alerts-" + Guid.NewGuid().ToString("N"));
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                RedirectStandardInput = true
            };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "plasticd.dll"), "--console",
                "--alertsin=" + Path.Combine(dir, "in"), "--alertsout=" + Path.Combine(dir, "out") })
                start.ArgumentList.Add(arg);
            try
            {
                using (Process program = Process.Start(start))
                {
                    program.StandardOutput.ReadToEnd();
                    Assert.True(program.WaitForExit(60000));
                    Assert.Equal(1, program.ExitCode);
                }

                ProcessChannel.Line line = ProcessChannel.LineParser.Deserialize(
                    Assert.Single(File.ReadAllLines(Path.Combine(dir, "out"))));
                AlertTopicMessage alert = System.Text.Json.JsonSerializer.Deserialize<AlertTopicMessage>(line.ExtraInfo);
                Assert.Equal("alerttopicmessage", line.Command);
                Assert.Equal(("Lifecycle", "info", "Node starting up!"), (alert.Topic, alert.Severity, alert.Message));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        // The audit log's chain goes on across a restart: the second start takes up the hash of the
        // log's single line, so the whole log passes the tamper check.
        [Fact]
        public void AuditLogChainGoesOnAcrossARestart()
        {
            string dir = Path.Combine(Path.GetTempPath(), "audit-" + Guid.NewGuid().ToString("N"));
            string log = Path.Combine(dir, "audit.log");
            Directory.CreateDirectory(dir);
            try
            {
                for (int i = 0; i < 2; i++)
                {
                    // The copied settings may name the shared log already: this one takes its place.
                    using (SecondServer server = new SecondServer(string.Empty, d => File.WriteAllText(
                        Path.Combine(d, "server.conf"), System.Text.RegularExpressions.Regex.Replace(
                            File.ReadAllText(Path.Combine(d, "server.conf")), "<AuditLogFile>.*</AuditLogFile>",
                            string.Empty).Replace("</ServerConfigData>", "<AuditLogFile>" + log + "</AuditLogFile></ServerConfigData>"))))
                    {
                        IRepositoryHandler repositories = Remote<IRepositoryHandler>(server.Port);
                        repositories.DeleteRepository(repositories.CreateRepository(
                            "aud" + Guid.NewGuid().ToString("N").Substring(0, 8), RepositoryType.VCS).Id);
                    }
                }

                Assert.Equal(2, File.ReadAllLines(log).Length);
                Codice.Audit.Log.ValidateLogFile(log);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        static string ReadShared(string path)
        {
            using (StreamReader reader = new StreamReader(new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                return reader.ReadToEnd();
        }

        static T Remote<T>(int port) where T : class
        {
            CmCallContext.Current.SetCredentials(new Credentials(
                new SEID(Environment.UserName, false), SEIDWorkingMode.NameWorkingMode));
            return ServiceLocator.GetRemoteService<T>(PlasticServer.ParseForTesting("127.0.0.1:" + port));
        }
    }
}
