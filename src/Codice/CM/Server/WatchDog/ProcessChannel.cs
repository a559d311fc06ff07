/*
 * Implements a line-based message channel between this server and another process, backed by two
 * files. Commands are read from an input file that the other side appends to, and replies are
 * appended to an output file. Each line has the form 'id date time command extra', parsed and
 * written by LineParser. On creation, reading starts after every line stamped at or before a given
 * start-up time, so commands from earlier runs are ignored. Reads tolerate lines that are still
 * being written, and writes are serialized and flushed one line at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace Codice.CM.Server.WatchDog
{
    public class ProcessChannel : IDisposable
    {
        /// <summary>
        /// Returns null instead of throwing when a file cannot be opened;
        /// ReadWatchDogCommands.Start treats null as no channel.
        /// </summary>
        public static ProcessChannel Create(DateTime startUpTime, string input, string output)
        {
            try
            {
                EnsureParentExists(input);
                EnsureParentExists(output);

                // The input is shared for reading and writing so the other process can keep
                // appending while this side reads. OpenOrCreate lets the channel start before the
                // file exists.
                FileStream inputStream = new FileStream(input,
                    FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);

                // Append mode keeps replies after any earlier content, and other processes may
                // only read the file meanwhile.
                FileStream outputStream = new FileStream(output,
                    FileMode.Append, FileAccess.Write, FileShare.Read);

                ProcessChannel result = new ProcessChannel(inputStream, outputStream);
                
                result.SkipUntil(startUpTime);

                return result;
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to open channel: {0}", ex.Message);
                Logger.Debug("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        public string InputPath { get { return mInputFilePath; } }

        public string OutputPath { get { return mOutputFilePath; } }

        public bool IsClosed { get { return mbIsClosed; } }

        public class Line
        {
            public string Id;
            public DateTime Timestamp;
            public string Command;
            public string ExtraInfo;

            public Line()
            {
            }

            public Line(string command, string extraInfo)
            {
                Id = Guid.NewGuid().ToString();
                Timestamp = DateTime.Now;
                Command = command;
                ExtraInfo = extraInfo;
            }
        }

        public static class LineParser
        {
            const char WHITESPACE = ' ';

            /// <summary>
            /// Returns null for empty input, for fewer than four space-separated fields, or when
            /// the date or time field does not parse. The split stops at five pieces, so the fifth
            /// keeps any spaces in the extra text.
            /// </summary>
            public static Line Deserialize(string line)
            {
                if (string.IsNullOrEmpty(line))
                    return null;

                string[] lineComponents = line.Split(
                    WHITESPACE, 5, StringSplitOptions.RemoveEmptyEntries);

                if (lineComponents.Length < 4)
                {
                    Logger.Warn("Too few parameters in line '{0}'.", line);
                    return null;
                }

                DateTime date;
                if (!DateTime.TryParse(lineComponents[1], out date))
                {
                    Logger.Warn("Invalid date format for parameter '{0}' in line '{1}'.",
                        lineComponents[1], line);
                    return null;
                }

                DateTime time;
                if (!DateTime.TryParse(lineComponents[2], out time))
                {
                    Logger.Warn("Invalid time format for parameter '{0}' in line '{1}'.",
                        lineComponents[2], line);
                    return null;
                }

                // The date field supplies the day and only the time of day is taken from the time
                // field, so the two combine into one local timestamp.
                return new Line()
                {
                    Id = lineComponents[0],
                    Timestamp = date + time.TimeOfDay,
                    Command = lineComponents[3],
                    ExtraInfo = GetExtraInfo(lineComponents[3], line)
                };
            }

            /// <summary>
            /// Takes the first ordinal match of the command text and returns what follows it after
            /// one separator character. For example, with 'ping' at index 35 in a 40-character
            /// line, the arguments start at 40, which is not past the end, so an empty string is
            /// returned.
            /// </summary>
            static string GetExtraInfo(string command, string line)
            {
                int commandStartIndex = line.IndexOf(command, StringComparison.Ordinal);

                int argsStartIndex = commandStartIndex + command.Length + 1;

                if (argsStartIndex > line.Length)
                    return string.Empty;

                return line.Substring(argsStartIndex);
            }

            /// <summary>
            /// Writes the same fields Deserialize reads back, with the date as yyyy-MM-dd and the
            /// time to milliseconds. A null line becomes an empty string.
            /// </summary>
            public static string Serialize(Line line)
            {
                if (line == null)
                    return string.Empty;

                return string.Join(
                    WHITESPACE,
                    line.Id,
                    line.Timestamp.ToString("yyyy-MM-dd"),
                    line.Timestamp.ToString("HH:mm:ss.fff"),
                    line.Command,
                    line.ExtraInfo);
            }
        }

        /// <summary>
        /// A second call returns at once. The writer is closed under the write lock, so it cannot
        /// close in the middle of a WriteLine.
        /// </summary>
        public void Dispose()
        {
            if (mbIsClosed)
                return;

            mInputFile.Close();
            lock (mOutputFileLock)
            {
                mOutputFile.Close();
            }

            mbIsClosed = true;
        }

        /// <summary>
        /// A line held back by SkipUntil is returned first, exactly once. After that, null means
        /// either an unfinished line or one that failed to parse.
        /// </summary>
        public Line ReadLine()
        {
            if (mFirstLine != null)
            {
                Line firstLine = mFirstLine;
                mFirstLine = null;
                return firstLine;
            }

            return LineParser.Deserialize(mInputReadCompleteLine.ReadLine());
        }

        /// <summary>
        /// Any exception from the reader counts as no data.
        /// </summary>
        public bool NewLine()
        {
            try
            {
                return mFirstLine != null || !mInputFile.EndOfStream;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The lock serializes writers on different threads, and the flush makes each line visible
        /// to the other process at once.
        /// </summary>
        public void WriteLine(Line line)
        {
            lock (mOutputFileLock)
            {
                mOutputFile.WriteLine(LineParser.Serialize(line));
                mOutputFile.Flush();
            }
        }

        StreamReader mInputFile;
        ReadCompleteLine mInputReadCompleteLine;
        string mInputFilePath;
        string mOutputFilePath;
        bool mbIsClosed;

        StreamWriter mOutputFile;

        object mOutputFileLock = new object();

        Line mFirstLine;

        ProcessChannel(FileStream input, FileStream output)
        {
            mInputFilePath = input.Name;
            mInputFile = new StreamReader(input);
            mInputReadCompleteLine = new ReadCompleteLine(mInputFile);

            mOutputFilePath = output.Name;
            mOutputFile = new StreamWriter(output);
        }

        /// <summary>
        /// Jumps near the target with a backward block search, then reads forward past lines that
        /// fail to parse or are stamped at or before the target. The first newer line is kept in
        /// mFirstLine for ReadLine.
        /// </summary>
        void SkipUntil(DateTime targetTimestamp)
        {
            mInputFile.BaseStream.Position = BackwardSearchForFirstOlderTimestampOffset(
                mInputFile.BaseStream,
                targetTimestamp);

            while (NewLine())
            {
                Line line = ReadLine();

                if (line == null)
                    continue;

                if (line.Timestamp <= targetTimestamp)
                    continue;

                mFirstLine = line;
                return;
            }
        }

        /// <summary>
        /// Probes the stream in 5 MiB steps back from the end. At each probe it drops the first,
        /// possibly cut, line and parses the next one, stepping back another block when that line
        /// is missing, unparsable or newer than the target. For a 12 MiB file it probes at 7 MiB
        /// and then 2 MiB. The next step would be negative, so it returns 0 and the whole file is
        /// scanned.
        /// </summary>
        private static long BackwardSearchForFirstOlderTimestampOffset(
            Stream stream,
            DateTime targetTimestamp)
        {
            long blockSize = 5 * 1024 * 1024;
            long position = (stream.Length - blockSize);

            while(true)
            {
                if (position < 0)
                {
                    // Not found, returning Position 0 we'll read the whole stream
                    return 0;
                }

                stream.Position = position;
                using (StreamReader reader = new StreamReader(
                    stream, Encoding.UTF8, true, 1024, leaveOpen: true))
                {
                    reader.ReadLine(); // Consume wrecked line, might by cut off
                    string rawLine = reader.ReadLine();
                    Line lineObj = LineParser.Deserialize(rawLine);

                    if (lineObj == null ||
                        lineObj.Timestamp > targetTimestamp)
                    {
                        position = position - blockSize;
                        continue;
                    }

                    return stream.Position;
                }
            }
        }

        /// <summary>
        /// A failure to create the directory is only logged; the file open in Create then reports
        /// its own error.
        /// </summary>
        static void EnsureParentExists(string path)
        {
            string directory = Path.GetDirectoryName(path);
            if (Directory.Exists(directory))
                return;

            try
            {
                Directory.CreateDirectory(directory);
            }
            catch (Exception ex)
            {
                Logger.Error(
                    "Unable to create directory '{0}': {1}",
                    directory, ex.Message);
                Logger.Error("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Builds lines one character at a time and keeps unfinished text between calls, so a line
        /// still being written is returned only once its newline arrives.
        /// </summary>
        class ReadCompleteLine
        {
            private readonly StreamReader mReader;
            private readonly StringBuilder mStringBuilder = new StringBuilder();

            internal ReadCompleteLine(StreamReader reader)
            {
                mReader = reader;
            }

            internal string ReadLine()
            {
                int value;
                while ((value = mReader.Read()) != -1)
                {
                    var ch = (char)value;
                    switch (ch)
                    {
                        // Carriage returns are dropped, so both \n and \r\n endings work, and
                        // empty lines are skipped.
                        case '\r':
                            continue;
                        case '\n':
                            {
                                if (mStringBuilder.Length > 0)
                                {
                                    string result = mStringBuilder.ToString();
                                    mStringBuilder.Clear();
                                    return result;
                                }
                                break;
                            }

                        default:
                            mStringBuilder.Append(ch);
                            break;
                    }
                }

                // At end of data it returns null but keeps any partial text for the next call.
                return null;
            }
        }
    }
}
