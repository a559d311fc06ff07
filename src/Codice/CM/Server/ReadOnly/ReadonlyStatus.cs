/*
 * Writes and parses the one-line organization read-only record: the UTC start time in round-trip
 * format, the description, the process id and the reason, separated by semicolons. Shorter lines
 * with one, two or three fields are still accepted. Missing values are filled in as the current
 * time, process id -1 and reason None.
 */
using System;
using System.IO;

namespace Codice.CM.Server.ReadOnly
{
    internal class ReadonlyStatus
    {
        public readonly DateTime SinceUtc;
        public readonly string Description;
        public readonly int ProcessId;
        public readonly ReadonlyReason Reason;

        ReadonlyStatus(DateTime utcDate, string description, int processId, ReadonlyReason reason)
        {
            SinceUtc = utcDate;
            Description = description;
            ProcessId = processId;
            Reason = reason;
        }
        internal static class File
        {
            public static void Write(
                DateTime utcDate, string currentStatus, int currentProcessId, ReadonlyReason reason, string path)
            {
                using (FileStream fileStream = System.IO.File.Create(path))
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                    streamWriter.WriteLine(ToString(utcDate, currentStatus, currentProcessId, reason));
            }

            /// <summary>
            /// Only the first line is read. A missing file or an empty first line gives null.
            /// </summary>
            public static ReadonlyStatus Read(string path)
            {
                if (!System.IO.File.Exists(path))
                    return null;

                using (FileStream fileStream = System.IO.File.OpenRead(path))
                using (StreamReader streamReader = new StreamReader(fileStream))
                    return FromString(streamReader.ReadLine());
            }

            static string ToString(
                DateTime utcDate, string currentStatus, int currentProcessId, ReadonlyReason reason)
            {
                return utcDate.ToString("o") +
                    ";" + currentStatus +
                    ";" + currentProcessId +
                    ";" + reason.ToString();
            }

            /// <summary>
            /// Empty fields are dropped before counting tokens, so the token count alone decides
            /// which layout applies. A process id of -1 makes ServerProcessId fall back to counting
            /// running instances.
            /// </summary>
            static ReadonlyStatus FromString(string line)
            {
                if (string.IsNullOrEmpty(line))
                    return null;

                string[] tokens = line.Split(
                    new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                if (tokens.Length == 1)
                    return new ReadonlyStatus(DateTime.UtcNow, tokens[0], -1, ReadonlyReason.None);

                if (tokens.Length == 2)
                    return new ReadonlyStatus(DateTime.UtcNow, tokens[0], int.Parse(tokens[1]), ReadonlyReason.None);

                // DateTime.Parse turns the trailing Z of the round-trip format into local time, so
                // ToUniversalTime brings the value back to UTC.
                if (tokens.Length == 3)
                    return new ReadonlyStatus(DateTime.Parse(tokens[0]).ToUniversalTime(), tokens[1], int.Parse(tokens[2]), ReadonlyReason.None);

                return new ReadonlyStatus(
                    DateTime.Parse(tokens[0]).ToUniversalTime(),
                    tokens[1], int.Parse(tokens[2]), Enum.Parse<ReadonlyReason>(tokens[3]));
            }
        }
    }
}
