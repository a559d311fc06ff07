/*
 * Reads strings from a names file in which names are stored back to back, each identified by the
 * byte offset where it starts. Each method acquires a binary reader along with the data end. It
 * then either scans from the reader's position to that end or seeks to given offsets. The reader
 * is released in finally, even when reading throws. An offset of -1 stands for no name and reads
 * as the empty string without touching the file.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;

namespace DatalayerFs.Serializers.Names
{
    public static class NameReader
    {
        /// <summary>
        /// Scans the whole file and records each string's start offset alongside it, so Offsets[i]
        /// is where Names[i] begins.
        /// </summary>
        public static NamesData Read(LockedStorageFile file)
        {
            NamesData result = new NamesData();

            long dataEnd;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out dataEnd);

            try
            {
                while (reader.Position < dataEnd)
                {
                    result.Offsets.Add(reader.Position);
                    result.Names.Add(reader.ReadString());
                }

                return result;
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }

        /// <summary>
        /// Returns one name per offset, in the same order as offsets, so callers can pair them by
        /// index; repeated offsets give repeated names.
        /// </summary>
        public static List<string> ReadNamesList(IEnumerable<long> offsets, LockedStorageFile file)
        {
            List<string> names = new List<string>();

            long dataEnd;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out dataEnd);

            try
            {
                foreach (long offset in offsets)
                    names.Add(offset == -1 ? string.Empty : ReadName(offset, reader));

                return names;
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }

        /// <summary>
        /// Duplicate offsets collapse to a single key, and -1 maps to the empty string.
        /// </summary>
        public static Dictionary<long, string> ReadNamesDictionary(IEnumerable<long> offsets, LockedStorageFile file)
        {
            Dictionary<long, string> namesDict = new Dictionary<long, string>();

            PlasticBinaryReader reader;
            long dataEnd;
            reader = file.AcquireBinaryReader(out dataEnd);

            try
            {
                foreach (long offset in offsets)
                    namesDict[offset] = ReadName(offset, reader);

                return namesDict;
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }

        /// <summary>
        /// Checks for -1 before acquiring a reader, so a missing name needs no file access.
        /// </summary>
        public static string ReadName(long offset, LockedStorageFile file)
        {
            if (offset == -1)
                return string.Empty;

            long dataEnd;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out dataEnd);

            try
            {
                return ReadName(offset, reader);
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }

        /// <summary>
        /// Returns the start offset of every string for which condition is true; the whole file is
        /// always scanned.
        /// </summary>
        internal static HashSet<long> ReadOffsets(
            Func<string, bool> condition,
            LockedStorageFile file)
        {
            HashSet<long> result = new HashSet<long>();

            long dataEnd;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out dataEnd);

            try
            {
                while (reader.Position < dataEnd)
                {
                    long offset = reader.Position;
                    string readName = reader.ReadString();

                    if (condition(readName))
                        result.Add(offset);
                }

                return result;
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }

        /// <summary>
        /// Seeks from the file's start, so offset is absolute; the reader is left just after the
        /// string it read.
        /// </summary>
        internal static string ReadName(long offset, PlasticBinaryReader reader)
        {
            if (offset == -1)
                return string.Empty;

            reader.Seek(offset, SeekOrigin.Begin);
            return reader.ReadString();
        }

        /// <summary>
        /// Linear scan that returns the first offset whose string equals name, or -1 if none does.
        /// </summary>
        internal static long FindNameOffset(string name, LockedStorageFile file)
        {
            string readName;
            long dataEnd;

            PlasticBinaryReader reader = file.AcquireBinaryReader(out dataEnd);

            try
            {
                while (reader.Position < dataEnd)
                {
                    long offset = reader.Position;
                    readName = reader.ReadString();

                    if (readName == name)
                        return offset;
                }

                return -1;
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }

        /// <summary>
        /// Maps each requested name to an offset and stops once every distinct name has been found.
        /// A name missing from the file is absent from the result. With an empty set no match ever
        /// occurs, so the whole file is scanned and an empty dictionary is returned.
        /// </summary>
        internal static Dictionary<string, long> FindNamesOffset(HashSet<string> names, LockedStorageFile file)
        {
            Dictionary<string, long> result = new Dictionary<string, long>();

            long dataEnd;
            PlasticBinaryReader reader = file.AcquireBinaryReader(out dataEnd);

            try
            {
                while (reader.Position < dataEnd)
                {
                    long offset = reader.Position;
                    string readName = reader.ReadString();

                    if (!names.Contains(readName))
                        continue;

                    // If a name appears twice before all names are found, the later offset
                    // replaces the earlier one.
                    result[readName] = offset;

                    if (result.Count == names.Count)
                        return result;
                }

                // If we get here, some names were not found on the file
                return result;
            }
            finally
            {
                file.ReleaseReader(reader);
            }
        }
    }
}
