/*
 * Records a file's last write time in UTC ticks and its size and compares the two as a pair, so
 * two stamps of the same file differ when either value has changed.
 */
using System;

namespace Codice.Client.Common
{
    public class FileStamp : IEquatable<FileStamp>
    {
        public readonly long TimeTicks;
        public readonly long Size;

        public FileStamp()
            : this(DateTime.MinValue.Ticks, 0)
        {
        }

        /// <summary>
        /// A missing file leaves both fields at 0. Since DateTime.MinValue.Ticks is 0, that stamp
        /// equals the one made by the parameterless constructor.
        /// </summary>
        public FileStamp(string file)
        {
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(file);

            if (!fileInfo.Exists)
                return;

            TimeTicks = fileInfo.LastWriteTimeUtc.Ticks;
            Size = fileInfo.Length;
        }

        public FileStamp(long lastWriteTimeTicks, long size)
        {
            TimeTicks = lastWriteTimeTicks;
            Size = size;
        }

        public override int GetHashCode()
        {
            // Multiplication binds before XOR: the time hash is multiplied by 33 and then XORed
            // with the size hash.
            return 33 * TimeTicks.GetHashCode() ^ Size.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is FileStamp))
                return false;

            FileStamp stamp = obj as FileStamp;
            return Equals(stamp);
        }

        public bool Equals(FileStamp stamp)
        {
            if (stamp == null)
                return false;

            return stamp.Size == Size && stamp.TimeTicks.Equals(TimeTicks);
        }

        public override string ToString()
        {
            // Writes the ticks and the size separated by a slash, for example "0/0" for a missing
            // file.
            return string.Format("{0}/{1}", TimeTicks, Size);
        }
    }
}
