/*
 * Turns a nonzero exit code into an exception whose message holds the output, then stderr after a
 * CRLF when there is any, then the code. Exit code 0 returns without doing anything.
 */
using System;
using Codice.LogWrapper;
namespace Codice.Utils
{
    public class CommandResultParser
    {
        public static void CheckCommandResult(string[] command, ProcessResult result)
        {
            string output = result.Output;

            if (result.Error != string.Empty)
                output += "\r\n" + result.Error;

            CheckCommandResult(command, output, result.ErrorCode);
        }

        public static void CheckCommandResult(string[] command, string output, int result)
        {
            if (result == 0)
                return;

            // For example, output "x", error empty and code 2 give the message "x errorcode 2".
            string exceptionMessage = string.Format("{0} errorcode {1}", output, result);

            throw new Exception(exceptionMessage);
        }
    }
}
