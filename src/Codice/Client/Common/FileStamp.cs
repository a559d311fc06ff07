/*
 * Records a file's last write time in UTC ticks and its length as a pair that compares by value. A
 * stamp can be read from a path on disk or built from known values. A path that names no existing
 * file leaves both fields at zero, which equals the parameterless stamp because
 * DateTime.MinValue.Ticks is zero.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.Client.Common
{
    ///<summary>
    /// This is immutable data structure.
    ///</summary>
    public class FileStamp : IEquatable<FileStamp>
    {
        public readonly long TimeTicks;
        public readonly long Size;

        public FileStamp()
            : this(DateTime.MinValue.Ticks, 0)
        {
        }

        public FileStamp(string file)
        {
            FileInfo info = new FileInfo(file);
            if (!info.Exists)
                return;

            // UTC ticks keep the stamp independent of the local time zone.
            this.TimeTicks = info.LastWriteTimeUtc.Ticks;
            this.Size = info.Length;
        }

        public FileStamp(
            long lastWriteTimeTicks,
            long size)
        {
            this.TimeTicks = lastWriteTimeTicks;
            this.Size = size;
        }

        public override int GetHashCode()
        {
            // * binds tighter than ^, so this is (33 * time hash) XOR size hash.
            return 33 * TimeTicks.GetHashCode() ^ Size.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is FileStamp))
            {
                return false;
            }

            FileStamp stamp = obj as FileStamp;

            return Equals(stamp);
        }

        public bool Equals(FileStamp stamp)
        {
            if (stamp == null)
            {
                return false;
            }

            return 
                stamp.Size == this.Size &&
                stamp.TimeTicks.Equals(this.TimeTicks);
        }

        public override string ToString()
        {
            // For example, a missing file prints as 0/0.
            return string.Format("{0}/{1}", TimeTicks, Size);
        }
    }
}
