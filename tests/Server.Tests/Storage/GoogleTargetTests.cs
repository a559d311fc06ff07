using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using GoogleCloudStorageServer;
using Server.Tests.ServerCore;
using Server.Tests.Start;
using TencentCosServer;
using Xunit;

namespace Server.Tests.Storage
{
    // The Google and Tencent callers beside the blob provider (backups), against their stand-ins
    // (stubs/) at jet.conf's cloudbaseuri.
    [Collection("Server")]
    public class GoogleTargetTests
    {
        public GoogleTargetTests(StartedServer server)
        {
            mServer = server;
        }

        // The shell's backupall schedules the repositories for now and the daily scheduler's step
        // uploads them to the bucket of jet.conf's Google or Tencent lines, reached at cloudbaseuri.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ADailyBackupToGoogleOrTencentLandsAtTheCloudBaseUri(bool bGoogle)
        {
            using (var google = new GoogleCloudStorageStandIn("jetbucket"))
            using (var cos = new TencentCosStandIn("AKIDjet", "secret"))
            {
                HandlerTests core = new HandlerTests(mServer);
                RepositoryInfo rep = core.NewRepository();
                core.CheckIn(rep, mServer.Remote<Codice.CM.Interfaces.IBranchHandler>().GetMainBranch(rep.Id).BranchId, 0, "a.txt", "backup\n");
                string target = (string)Call(typeof(CloudProviderTests), new CloudProviderTests(mServer),
                    bGoogle ? "GoogleLines" : "TencentLines", bGoogle ? new object[] { google, false } : new object[] { cos, "secret" });
                Func<List<string>> names = bGoogle ? () => google.ObjectNames("jetbucket") : cos.Keys;

                string jet = Path.Combine(mServer.Dir, "jet");
                string confPath = ServerConf.Get().GetFsConfFilePath();
                string original = File.ReadAllText(confPath);
                File.WriteAllText(Path.Combine(mServer.Dir, "organizations.conf"), string.Empty);
                Organizations.InitForTesting(Path.Combine(mServer.Dir, "organizations.conf"));
                DateTime now = DateTime.UtcNow;
                // One schedule a day: the one an earlier backup test left today is taken away.
                string schedule = new DatalayerFs.StorageFilePaths(jet, null, null, null).GetBackupScheduleFile(now);
                Directory.CreateDirectory(Path.GetDirectoryName(schedule));
                File.Delete(schedule);
                try
                {
                    File.WriteAllText(confPath, original + "basepath=" + jet + "\nenabledailybackups=true\n");
                    Datalayer.Reload(SilentActiveAlertChannel.Instance);
                    // Only the backup queue reads the target, from jet.conf as each backup starts.
                    File.AppendAllText(confPath, "serverid=bak\n" + target);

                    Call(typeof(StorageTests), null, "Shell", "backupall " + now.ToString("yyyy/MM/dd HH:mm") + " 0:15 15 -Execute");
                    object fs = Call(typeof(Datalayer), null, "Fs");
                    object scheduler = fs.GetType().GetField("mBackupScheduler", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(fs);
                    Call(scheduler.GetType(), scheduler, "ProcessTodayBackups", now);

                    Assert.True((bool)Call(typeof(CloudProviderTests), null, "Poll", (Func<bool>)(() =>
                        names().Any(n => n.StartsWith("bak/rep_" + rep.Id.Id + "/backup/") && n.EndsWith("/changesets/changesets.dat")))),
                        string.Join("\n", names()));
                }
                finally
                {
                    Organizations.ResetAfterTesting();
                    File.Delete(schedule);
                    File.WriteAllText(confPath, original);
                    Datalayer.SetDatalayerParameters(jet, null, null, SilentActiveAlertChannel.Instance);
                }
            }
        }

        // A private helper of the tests beside this one, or of the code.
        static object Call(Type type, object target, string name, params object[] args)
        {
            return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target, args);
        }

        readonly StartedServer mServer;
    }
}
