/*
 * Reads console input through the raw Win32 standard input handle from GetStdHandle, wrapped in a
 * SafeFileHandle, a FileStream and a StreamReader. The reader uses the given encoding, or
 * StreamReader's default when that is null, and the console input encoding is set to match. Close
 * closes the reader, and there is nothing to check for unconsumed input.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

namespace Codice.Client.Common
{
    public class Win32NativeConsoleReader : IConsoleReader
    {
        public Win32NativeConsoleReader(Encoding encoding)
        {
            if (encoding != null)
                Console.InputEncoding = encoding;

            // Passing false for ownsHandle means releasing this SafeFileHandle does not close the
            // process's standard input handle.
            var safeHandle = new SafeFileHandle(
                GetStdHandle(STD_INPUT_HANDLE), false);

            FileStream nativeConsoleStream = new FileStream(
                safeHandle, FileAccess.Read);

            mReader = BuildReader(nativeConsoleStream, encoding);
        }

        public string ReadLine()
        {
            return mReader.ReadLine();
        }

        public void CheckInputsConsumed()
        {
            // Nothing to do
        }

        public void Close()
        {
            mReader.Close();
        }

        StreamReader BuildReader(
            FileStream nativeConsoleStream, Encoding encoding)
        {
            if (encoding == null)
                return new StreamReader(nativeConsoleStream);

            return new StreamReader(nativeConsoleStream, encoding);
        }

        StreamReader mReader;

        /// <summary>
        /// Passed to GetStdHandle to select the standard input handle.
        /// </summary>
        const int STD_INPUT_HANDLE = -10;

        [DllImport("kernel32.dll",
            SetLastError = true)]
        static extern IntPtr GetStdHandle(int nStdHandle);
    }
}
