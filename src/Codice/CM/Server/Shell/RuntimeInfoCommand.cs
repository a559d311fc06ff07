/*
 * Answers a shell request with one line giving the .NET framework, runtime identifier, operating
 * system and architecture. The finally block writes result code 0 even if reading these values
 * throws, and the exception then still propagates.
 */
using System;
using System.Runtime.InteropServices;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class RuntimeInfoCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            var printer = new ProcessChannelPrinter(line.Id, line.Command, channel);

            try
            {
                var frameworkDescription = RuntimeInformation.FrameworkDescription;
                var osArchitecture = RuntimeInformation.OSArchitecture;
                var osDescription = RuntimeInformation.OSDescription;
                var runtimeIdentifier = RuntimeInformation.RuntimeIdentifier;

                printer.Print(string.Format("Runtime: {0} ({1}) - {2} {3}", frameworkDescription, runtimeIdentifier, osDescription, osArchitecture));
            }
            finally
            {
                printer.WriteCommandResult(0);
            }

            // Writes an empty line to this process's own console, not to the channel.
            Console.WriteLine();
        }
    }
}
