/*
 * Runs plasticd.dll under dotnet as a child process, with the test's bin folder as its working
 * folder, and checks its exit code and what it prints. RunProgram starts reading stdout and stderr
 * before anything is written to stdin, so neither pipe fills up and blocks the child. The optional
 * input action gets stdin, which is then closed. The proxy test rewrites network.conf in the bin
 * folder and puts the old text back in the finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

using Xunit;

namespace Server.Tests.Start
{
    // The built program run as its own process from the test's bin folder, as the README runs it:
    // there is no licence file there, so the server's start modes refuse; --help and the proxy
    // need none.
    public class StartModeTests
    {
        [Theory]
        [InlineData("--console")]
        [InlineData("--daemon")]
        [InlineData("--testmode", "--stopfile=stop")]
        [InlineData("nosuchsubcommand")]
        public void WithoutALicenceTheServerPrintsItsRefusalAndExits1(params string[] args)
        {
            // The output is stdout followed by stderr, so the message may come from either.
            Assert.Equal(1, RunProgram(out string output, null, args));
            Assert.Contains("can't work without a license file", output);
        }

        [Fact]
        public void HelpPrintsTheUsage()
        {
            Assert.Equal(0, RunProgram(out string output, null, "--help"));
            Assert.Contains("Running server as a service", output);
        }

        [Fact]
        public void AMissingServerConfStopsTheStartWithExitCode1()
        {
            // A server.conf path inside a folder that is never created.
            Assert.Equal(1, RunProgram(out string output, null,
                "--configfile=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "server.conf"),
                "--console"));
            Assert.Contains("SERVERCONFIGNOTFOUND", output);
        }

        [Fact]
        public void ProxyListensOnTheNetworkConfPortAndStopsOnExit()
        {
            int port = StartedServer.FreePort();
            string network = Path.Combine(AppContext.BaseDirectory, "network.conf");
            string kept = File.ReadAllText(network);
            string cache = Path.Combine(Path.GetTempPath(), "cache-" + Guid.NewGuid().ToString("N"));
            try
            {
                // One plain TCP listener on a free port; the proxy is told to exit only after a
                // connection to that port succeeds.
                File.WriteAllText(network,
                    "[ { \"type\": \"tcp\", \"security\": \"none\", \"port\": " + port + " } ]");

                int exitCode = RunProgram(out string output, stdin =>
                {
                    Assert.True(WaitForListener(port), "the proxy does not listen");
                    stdin.WriteLine("exit");
                }, "proxy", "--console", "--cachepath=" + cache);

                Assert.Equal(0, exitCode);
                Assert.Contains("Data path: " + cache, output);
            }
            finally
            {
                File.WriteAllText(network, kept);
                if (Directory.Exists(cache))
                    Directory.Delete(cache, true);
            }
        }

        /// <summary>
        /// Up to 300 tries 100 ms apart, about 30 seconds. A refused connection throws
        /// SocketException and is tried again; a connection that opens is closed at once.
        /// </summary>
        static bool WaitForListener(int port)
        {
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    using (TcpClient client = new TcpClient("127.0.0.1", port))
                        return true;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            return false;
        }

        static int RunProgram(out string output, Action<StreamWriter> input, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "plasticd.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);

            using (Process process = Process.Start(info))
            {
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                try
                {
                    input?.Invoke(process.StandardInput);
                    process.StandardInput.Close();
                }
                finally
                {
                    // Waits up to 60 seconds even when the input action threw, then kills the
                    // child and its descendants so the test can't hang.
                    if (!process.WaitForExit(60000))
                        process.Kill(true);
                }
                process.WaitForExit();
                // Result blocks until each stream has been read to its end.
                output = stdout.Result + stderr.Result;
                return process.ExitCode;
            }
        }
    }
}
