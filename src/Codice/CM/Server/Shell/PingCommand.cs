/*
 * Answers a liveness check by writing one "pong" line with the request's id and the current time.
 * It sends no ack or result line.
 */
using System;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class PingCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            channel.WriteLine(new ProcessChannel.Line()
            {
                Id = line.Id,
                Timestamp = DateTime.Now,
                Command = "pong"
            });
        }
    }
}
