/*
 * Splits a command line into the executable and its argument text. The executable is the text
 * before the first space, or, when the line opens with a double quote, the text between that quote
 * and the next one.
 */
using System;

using Codice.LogWrapper;

namespace Codice.CM.Server.Devops
{
    public static class ParseCommand
    {
        /// <summary>
        /// An empty command throws IndexOutOfRangeException at command[0]. Example: "\"my bot\" -x"
        /// gives my bot, and "bot -x" gives bot.
        /// </summary>
        public static string GetFileName(string command)
        {
            if (command[0] != '"')
            {
                int indexOfSpace = command.IndexOf(' ');
                if (indexOfSpace != -1)
                    return command.Substring(0, indexOfSpace);

                return command;
            }

            int indexOfEnd = command.IndexOf(QUOTE, 1);
            if (indexOfEnd == -1)
                throw new Exception(
                    string.Format("Command '{0}' malformed.", command));

            return command.Substring(1, indexOfEnd - 1);
        }

        /// <summary>
        /// The space search starts at the closing quote, so spaces inside a quoted name are passed
        /// over: "\"my bot\" -x -y" returns "-x -y". A command with no space after the name returns
        /// an empty string.
        /// </summary>
        public static string GetArguments(string command)
        {
            int indexOfEnd = 0;
            if (command[0] == QUOTE)
            {
                indexOfEnd = command.IndexOf(QUOTE, 1);
                if (indexOfEnd == -1)
                    throw new Exception(
                        string.Format("Command '{0}' malformed.", command));
            }

            int indexOfSpace = command.IndexOf(' ', indexOfEnd);
            if (indexOfSpace != -1)
                return command.Substring(indexOfSpace + 1);

            return string.Empty;
        }

        const char QUOTE = '"';
    }
}
