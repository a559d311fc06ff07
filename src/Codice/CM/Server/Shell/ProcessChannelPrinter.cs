/*
 * Turns a command's output into protocol lines on the process channel. Each line carries the
 * request id, the current time and the command name with a suffix. Output lines use "-ack" and the
 * final status uses "-cmdresult". Commands call Print or PrintRaw any number of times, then
 * WriteCommandResult once.
 */
using System;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal class ProcessChannelPrinter : IPrinter
    {
        internal ProcessChannelPrinter(string lineId, string command, ProcessChannel channel)
        {
            mLineId = lineId;
            mCommand = command;
            mChannel = channel;
        }

        /// <summary>
        /// Output is a composite format string, so a literal brace must be doubled or string.Format
        /// throws. Use PrintRaw for text such as JSON.
        /// </summary>
        public void Print(string output, params object[] args)
        {
            mChannel.WriteLine(new ProcessChannel.Line()
            {
                Id = mLineId,
                Timestamp = DateTime.Now,
                Command = mCommand + "-ack",
                ExtraInfo = string.Format(output, args)
            });
        }

        public void PrintRaw(string output)
        {
            mChannel.WriteLine(new ProcessChannel.Line()
            {
                Id = mLineId,
                Timestamp = DateTime.Now,
                Command = mCommand + "-ack",
                ExtraInfo = output
            });
        }

        /// <summary>
        /// The result is sent as text, so 0 becomes "0". Commands use 0 for success and 1 for
        /// failure.
        /// </summary>
        internal void WriteCommandResult(int result)
        {
            mChannel.WriteLine(new ProcessChannel.Line()
            {
                Id = mLineId,
                Timestamp = DateTime.Now,
                Command = mCommand + "-cmdresult",
                ExtraInfo = result.ToString()
            });
        }

        /// <summary>
        /// The request id and command name are fixed at construction and stamped on every line, so
        /// a printer serves exactly one request.
        /// </summary>
        string mLineId;
        string mCommand;
        ProcessChannel mChannel;
    }
}
