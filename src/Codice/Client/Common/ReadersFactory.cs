using System.Text;

using Codice.Utils;

namespace Codice.Client.Common
{
    public class ReadersFactory
    {
        /// <summary>
        /// On Windows lines are read from the native standard input handle; elsewhere the shell
        /// reader is used, as explained below.
        /// </summary>
        public static IConsoleReader GetConsoleReaderForShellMode(Encoding encoding)
        {
            if (PlatformIdentifier.IsWindows())
                return new Win32NativeConsoleReader(encoding);

            //do not use the native console stream reader for Mac & Linux, 
            //the shell reader already performs the same operation and is more stable.
            return GetConsoleReader(encoding);
        }

        public static IConsoleReader GetConsoleReader(Encoding encoding = null)
        {
            return new ShellConsoleReader(encoding);
        }

        /// <summary>
        /// Answers are read from a file; the file is only opened on the first read or check.
        /// </summary>
        public static IConsoleReader GetFileInputReader(
            string inputFile, Encoding encoding)
        {
            return new FileConsoleReader(inputFile, encoding);
        }
    }
}
