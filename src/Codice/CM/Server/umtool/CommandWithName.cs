/*
 * Pairs a command with its long and short names and pads those names to fixed column widths;
 * CommandComparer orders entries by long name.
 */
namespace Codice.CM.Server.umtool
{
    public class CommandWithName
    {
        public CommandWithName(string longName, string shortName, BaseCommand command)
        {
            ShortName = shortName;

            LongName = longName;

            Command = command;
        }

        public string PrettyLongName
        {
            get { return Pretty(LongName, MAX_LONGCOMMAND_LENGTH); }
        }

        public string PrettyShortName
        {
            get { return Pretty(ShortName, MAX_SHORTCOMMAND_LENGTH); }
        }

        /// <summary>
        /// Pads with spaces on the right up to the width and returns longer names unchanged. For
        /// example, "cu" becomes "cu  " at width 4, "passwd" stays as it is, and
        /// "changeuserpassword" (18 characters) gets 2 spaces at width 20.
        /// </summary>
        public static string Pretty(string command, int width)
        {
            if (width < command.Length)
                return command;

            string extraWhiteSpaces = new string(' ', width - command.Length);
            return command + extraWhiteSpaces;
        }

        public readonly string ShortName;
        public readonly string LongName;

        public readonly BaseCommand Command;

        public const int MAX_LONGCOMMAND_LENGTH = 20;
        public const int MAX_SHORTCOMMAND_LENGTH = 4;
    }

    class CommandComparer : System.Collections.Generic.IComparer<CommandWithName>
    {
        public int Compare(CommandWithName x, CommandWithName y)
        {
            // String.CompareTo uses a culture-sensitive comparison.
            return x.LongName.CompareTo(y.LongName);
        }
    }
}
