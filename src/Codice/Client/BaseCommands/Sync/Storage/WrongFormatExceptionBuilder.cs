using System;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    /// <summary>
    /// The error for a line of a sync storage file that cannot be parsed: it names the file and
    /// the line, so the user can mend or delete the file.
    /// </summary>
    internal static class WrongFormatExceptionBuilder
    {
        internal static Exception BuildException(string storageFile, string line)
        {
            return new FormatException(string.Format(
                "The sync storage file '{0}' has a line with a wrong format: '{1}'",
                storageFile, line));
        }
    }
}
