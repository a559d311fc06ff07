/*
 * Reads answers from standard input. Without an encoding it defers to Console.ReadLine. With one,
 * it sets Console.InputEncoding and reads through a StreamReader over the standard input stream
 * using that encoding.
 */
using System.IO;
using System.Text;

namespace Codice.Client.Common
{
    public class ShellConsoleReader : IConsoleReader
    {
        public ShellConsoleReader(Encoding encoding)
        {
            mEncoding = encoding;

            if (mEncoding != null)
                System.Console.InputEncoding = mEncoding;
        }

        public string ReadLine()
        {
            if (mEncoding == null)
                return System.Console.ReadLine();

            // Created on first read and reused, so buffered input is not lost between calls.
            if (mReader == null)
                mReader = new StreamReader(
                    System.Console.OpenStandardInput(), mEncoding);

            return mReader.ReadLine();
        }

        public void CheckInputsConsumed()
        {
            // Nothing to do
        }

        public void Close()
        {
            // Nothing to do
        }

        Encoding mEncoding;
        TextReader mReader;
    }
}
