using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;

namespace Server.Tests.Start
{
    // A second instance of the server in this process: a second copy of the server's assembly in a
    // collectible load context of its own (its own statics), started as StartedServer starts the
    // first, on its own ports and storage. serverConf, when given, is the text put before the end of
    // a copy of the shipped server.conf; prepare, when given, fills its folder before the start;
    // extraArgs are more of the start's options.
    public sealed class SecondServer : IDisposable
    {
        public SecondServer(string serverConf = null, Action<string> prepare = null, params string[] extraArgs)
        {
            Dir = Path.Combine(Path.GetTempPath(), "server2-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            string commFile = Path.Combine(Dir, "comm");
            mStopFile = Path.Combine(Dir, "stop");
            File.WriteAllText(commFile, string.Empty);
            Port = StartedServer.FreePort();
            WebAdminPort = StartedServer.FreePort();
            GitTcpPort = StartedServer.FreePort();

            mContext = new AssemblyLoadContext("server2", isCollectible: true);
            Assembly = mContext.LoadFromAssemblyPath(
                typeof(Codice.CM.Loader.LoaderApp).Assembly.Location);
            Assembly.GetType("Codice.CM.Server.ServerConf")
                .GetProperty("UnitTesting").SetValue(null, true);
            MethodInfo main = Assembly.GetType("Codice.CM.Loader.LoaderApp").GetMethod("Main");

            string[] args = {
                "--testmode", "--port=" + Port, "--sslport=" + StartedServer.FreePort(),
                "--webadminport=" + WebAdminPort, "--webadminsslport=" + StartedServer.FreePort(),
                "--websocketport=" + StartedServer.FreePort(),
                "--git-tcp-port=" + GitTcpPort,
                "--git-http-port=" + StartedServer.FreePort(),
                "--commfile=" + commFile, "--stopfile=" + mStopFile,
                "--dbpath=" + Path.Combine(Dir, "jet") };
            if (serverConf != null)
            {
                string conf = Path.Combine(Dir, "server.conf");
                File.WriteAllText(conf, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "server.conf"))
                    .Replace("</ServerConfigData>", serverConf + "\n</ServerConfigData>"));
                Array.Resize(ref args, args.Length + 1);
                args[args.Length - 1] = "--configfile=" + conf;
            }
            prepare?.Invoke(Dir);
            args = args.Concat(extraArgs).ToArray();

            // Its shell channel is named after the process, as the first server's: it is made and
            // deleted under a temp folder of its own, so the first server's stays.
            mTemp = Path.Combine(Dir, "tmp");
            Directory.CreateDirectory(mTemp);
            string temp = Environment.GetEnvironmentVariable("TMPDIR");
            Environment.SetEnvironmentVariable("TMPDIR", mTemp);
            mThread = new Thread(() => mExitCode = (int)main.Invoke(null, new object[] { args }));
            mThread.IsBackground = true;
            // The thread carries the load context as its contextual one: what the server loads by
            // name (its web host's controllers, handlers) comes from its own copy.
            using (mContext.EnterContextualReflection())
                mThread.Start();

            for (int i = 0; i < 600 && File.Exists(commFile) && mThread.IsAlive; i++)
                Thread.Sleep(100);
            Environment.SetEnvironmentVariable("TMPDIR", temp);
            if (File.Exists(commFile))
                throw new Exception("The second server did not start: exit code " + mExitCode);
            // Its web server is started without waiting for it to listen.
            for (int i = 0; i < 100 && !Storage.Emulators.Listens(WebAdminPort); i++)
                Thread.Sleep(100);
        }

        public string Dir { get; }
        public int Port { get; }
        public int WebAdminPort { get; }
        public int GitTcpPort { get; }
        // The second copy of the server's assembly: its statics are this server's.
        public Assembly Assembly { get; }

        public void Dispose()
        {
            string temp = Environment.GetEnvironmentVariable("TMPDIR");
            Environment.SetEnvironmentVariable("TMPDIR", mTemp);
            File.WriteAllText(mStopFile, string.Empty);
            mThread.Join(TimeSpan.FromSeconds(60));
            Environment.SetEnvironmentVariable("TMPDIR", temp);
            mContext.Unload();
        }

        readonly AssemblyLoadContext mContext;
        readonly Thread mThread;
        readonly string mStopFile;
        readonly string mTemp;
        int mExitCode = -1;
    }
}
