/*
 * Supplies scripted answers to console prompts from a text file, returning one file line per
 * ReadLine and opening the file only when first needed. A line that starts with the
 * persistent-input key fixes the answer for every later read. CheckInputsConsumed is meant to run
 * after the last prompt and throws if any text is left unread.
 */
using System;
using System.IO;
using System.Text;

namespace Codice.Client.Common
{
    public class FileConsoleReader : IConsoleReader
    {
        const string PERSISTENT_INPUT_KEY = "@PERSISTENT_INPUT=";

        internal FileConsoleReader(string inputFile, Encoding encoding)
        {
            mInputFile = inputFile;
            mEncoding = encoding;
        }

        public void CheckInputsConsumed()
        {
            // Unlike ReadLine, a missing input file here just means there is nothing left to
            // check, so no exception is thrown.
            if (mReader == null)
            {
                if (!File.Exists(mInputFile))
                    return;

                mReader = OpenStreamReader();
            }

            String rest = mReader.ReadToEnd();

            if (string.IsNullOrEmpty(rest))
                return;

            throw new Exception(string.Format(
                "The following input was not consumed: '{0}'.", rest));
        }

        public void Close()
        {
            if (mReader == null)
                return;

            mReader.Close();
        }

        public string ReadLine()
        {
            // Once a persistent line has been seen, its value answers every later call and the
            // file is not read again.
            if (mPersistentInput != null)
                return mPersistentInput;

            if (mReader == null)
                mReader = OpenStreamReader();

            string result = mReader.ReadLine();

            // Running out of lines is an error rather than a null answer.
            if (result == null)
                throw new Exception("More inputs than the expected ones are required.");

            if (!result.StartsWith(PERSISTENT_INPUT_KEY))
                return result;

            // For the line "@PERSISTENT_INPUT=yes", "yes" is returned now and for all later calls.
            mPersistentInput = result.Substring(PERSISTENT_INPUT_KEY.Length);
            return mPersistentInput;
        }

        TextReader OpenStreamReader()
        {
            if (mEncoding == null)
                return new StreamReader(mInputFile);

            return new StreamReader(mInputFile, mEncoding);
        }

        string mPersistentInput;
        string mInputFile;
        Encoding mEncoding;
        TextReader mReader;
    }
}
