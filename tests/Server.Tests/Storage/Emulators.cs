/*
 * Starts the azurite and s3rver emulators lazily, at most once each per process, and gives tests
 * the address that reaches them. Both entry points take one shared lock, choose a free port on the
 * first call, launch the program through Start and then return a connection string or endpoint for
 * that port. Start waits until the port accepts TCP connections and arranges for the process to be
 * killed at exit. Each emulator keeps its data in a new temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Server.Tests.Start;

namespace Server.Tests.Storage
{
    // The cloud storage emulators that .ci/run installs from npm (azurite, s3rver), started once
    // on 127.0.0.1 on free ports and ended when the test process exits. NPM_EMULATORS names the
    // npm prefix they were installed into.
    static class Emulators
    {
        internal static string AzuriteConnectionString()
        {
            lock (mLock)
            {
                // A port of 0 means not started yet; the lock stops two tests running at once from
                // launching the emulator twice.
                if (mAzuritePort == 0)
                {
                    mAzuritePort = StartedServer.FreePort();
                    Start("azurite-blob", "--blobHost 127.0.0.1 --blobPort " + mAzuritePort +
                        " --location " + TempDir("azurite") + " --silent --skipApiVersionCheck --loose", mAzuritePort);
                }

                return "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;" +
                    "AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;" +
                    "BlobEndpoint=http://127.0.0.1:" + mAzuritePort + "/devstoreaccount1;";
            }
        }

        internal static string S3rverEndpoint(string bucket)
        {
            lock (mLock)
            {
                if (mS3rverPort == 0)
                {
                    mS3rverPort = StartedServer.FreePort();
                    // The bucket is only configured on the first call; a later call with another
                    // bucket name reuses the running s3rver and does not create that bucket.
                    Start("s3rver", "--address 127.0.0.1 --port " + mS3rverPort + " --silent" +
                        " --directory " + TempDir("s3rver") + " --configure-bucket " + bucket, mS3rverPort);
                }

                return "http://127.0.0.1:" + mS3rverPort;
            }
        }

        static void Start(string program, string arguments, int port)
        {
            string prefix = Environment.GetEnvironmentVariable("NPM_EMULATORS") ?? "/opt/npm-emulators";
            Process process = Process.Start(new ProcessStartInfo(
                Path.Combine(prefix, "node_modules", ".bin", program), arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            // Reading both redirected streams asynchronously and discarding the lines keeps the
            // pipes drained, so the emulator is not blocked writing its output.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Kill(true) also ends child processes; a failure, such as the process having already
            // exited, is ignored.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { process.Kill(true); } catch { } };

            // 200 tries of 100 ms is about 20 seconds; if the port never opens, Start returns
            // anyway.
            for (int i = 0; i < 200 && !Listens(port); i++)
                Thread.Sleep(100);
        }

        internal static bool Listens(int port)
        {
            try
            {
                using (new System.Net.Sockets.TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (System.Net.Sockets.SocketException)
            {
                return false;
            }
        }

        static string TempDir(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static readonly object mLock = new object();
        static int mAzuritePort;
        static int mS3rverPort;
    }
}
