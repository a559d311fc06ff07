using System;
using System.Collections.Generic;
using System.IO;

using LibGit2Sharp;

namespace Codice.GitRepo.Pack
{
    // https://git-scm.com/book/en/v2/Git-Internals-Packfiles
    // https://git-scm.com/docs/pack-format
    internal static class GitPackReader
    {
        /// <summary>
        /// packPath has no extension; '.idx' and '.pack' are appended. Objects come back sorted by
        /// pack offset, each with its type, declared size, and the position and length of its data
        /// in the pack.
        /// </summary>
        internal static List<GitPackObject> ReadObjectsTable(string packPath)
        {
            List<GitPackObject> resultList = ReadObjectsAndOffsetsFromIndexFile(packPath + ".idx");
            FillObjectInfoFromPackFile(resultList, packPath + ".pack");
            return resultList;
        }

        private static List<GitPackObject> ReadObjectsAndOffsetsFromIndexFile(string idxPath)
        {
            List<GitPackObject> objectList = new List<GitPackObject>();

            // idx format: https://git-scm.com/docs/pack-format#_pack_idx_files_have_the_following_format
            using (FileStream idxStreamReader = new FileStream(idxPath, FileMode.Open, FileAccess.Read))
            {
                // first goes the headers and then the fanout table, so we will go straight to the last fanout entry (number of shas)
                idxStreamReader.Position = 1020 + 4 + 4; // 255 ints jumped with position and then first ints are skipped (".tOc" and version)

                // size of fanout table (255) indicates the total amount of object ids
                byte[] intBuffer = new byte[4];
                // The index begins with a 4-byte magic and a 4-byte version, then 256 fanout
                // entries. Skipping 8 + 255 * 4 = 1028 bytes lands on the last fanout entry, which
                // holds the total object count.
                Read(idxStreamReader, intBuffer, intBuffer.Length);

                if (BitConverter.IsLittleEndian)
                    Array.Reverse(intBuffer);

                // Index values are big-endian.
                uint totalOjectsCount = BitConverter.ToUInt32(intBuffer, 0);

                // sha1 ids are 20 bites each
                byte[] sha1IdBuffer = new byte[20];
                // The sha table is in sha order. objectList keeps that order until the final sort,
                // so index i still matches offset entry i.
                for (uint index = 0; index < totalOjectsCount; index++)
                {
                    Read(idxStreamReader, sha1IdBuffer, sha1IdBuffer.Length);

                    GitPackObject objectInfo = new GitPackObject();
                    objectInfo.Sha = GetSha(sha1IdBuffer);

                    objectList.Add(objectInfo);
                }

                // skip CRC table
                idxStreamReader.Position += totalOjectsCount * 4;

                // now goes the offset table and then the long offset table
                List<int> offsetLongIndexList = new List<int>();

                // After the skipped CRC table (4 bytes per object) comes this 4-byte offset table,
                // with one entry per object in sha table order.
                intBuffer = new byte[4];
                for (int i = 0; i < totalOjectsCount; i++)
                {
                    Read(idxStreamReader, intBuffer, intBuffer.Length);

                    bool isMostSignificantBitEnabled = IsMostSignificantBitEnabled(intBuffer[0]);

                    // A set high bit marks an offset too large for 31 bits. Its value is taken
                    // from the 8-byte table below, read in the order the flagged entries appear.
                    if (isMostSignificantBitEnabled)
                    {
                        offsetLongIndexList.Add(i);
                    }
                    else
                    {
                        if (BitConverter.IsLittleEndian)
                            Array.Reverse(intBuffer);

                        // as we don't know if the offsets will be encoded as int or long - we will save them to long
                        objectList[i].PackOffset = BitConverter.ToInt32(intBuffer, 0); ;
                    }
                }

                // read corresponding offsets from the 8 bytes long table (index is the object index in the offset table)
                // as an alternative they could be kept in a separated variable, but considering the quantity of objects we could save - I don't consider
                // worth to create extra memory consumption
                intBuffer = new byte[8];
                foreach (int index in offsetLongIndexList)
                {
                    Read(idxStreamReader, intBuffer, intBuffer.Length);

                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(intBuffer);

                    objectList[index].PackOffset = BitConverter.ToInt64(intBuffer, 0);
                }
            }

            // Sorting by offset is required, because FillObjectInfoFromPackFile derives each data
            // length from the next object's offset.
            objectList.Sort(new OffsetComparer());

            return objectList;
        }

        private static void FillObjectInfoFromPackFile(List<GitPackObject> result, string packPath)
        {
            // Packed data format: dissected at https://git-scm.com/docs/pack-format#_pack_files_have_the_following_format
            using (FileStream packStream = new FileStream(packPath, FileMode.Open, FileAccess.Read))
            {
                for (int i = 0; i < result.Count; i++)
                {
                    GitPackObject packObject = result[i];
                    packStream.Position = packObject.PackOffset;

                    packObject.Type = ReadHeader(packStream, out packObject.Length);

                    // Deltas are unsupported. ADDONS options must be disabled or 'repack' using 'window 0' config value
                    // The ADDONS config activates repack using a window and delta instructions files are created
                    //
                    // Objects could be read checking for compatible delta instructions, with them the original data
                    // and files could be reconstructed. It could be a possible path to empower and provide support
                    // for repositories where the complete freedom of the config options cannot be given.
                    packObject.PackDataOffset = packStream.Position;
                    // Data length is the gap to the next object's header, or for the last object,
                    // the gap to the 20-byte trailing checksum. This is the size stored in the
                    // pack, not the declared Length.
                    if (i == (result.Count - 1))
                    {
                        // the pack file ends with a 20 bytes sha checksum
                        packObject.PackDataLength = packStream.Length - 20 - packObject.PackDataOffset;
                    }
                    else
                        packObject.PackDataLength = result[i + 1].PackOffset - packObject.PackDataOffset;
                }
            }
        }

        /// <summary>
        /// Example: bytes 0xB4 0x06 give type 48 (blob) and length 4 + (6 &lt;&lt; 4) = 100.
        /// Reading stops at the first byte whose high bit is clear.
        /// </summary>
        private static GitObjectType ReadHeader(Stream stream, out long objLength)
        {
            // needs: https://git-scm.com/book/en/v2/Git-Internals-Packfiles#_pack_file_layout
            GitObjectType objectType = GitObjectType.Blob;
            objLength = 0;

            int chunkNumber = -1;
            bool continueSearch = true;

            while (continueSearch)
            {
                ++chunkNumber;

                byte msbAndLength = (byte)stream.ReadByte();
                continueSearch = IsMostSignificantBitEnabled(msbAndLength);

                if (chunkNumber == 0)
                {
                    // first chunk, contains type in bits from 2 up to 4
                    objectType = GetObjectType(msbAndLength);

                    // in the first one, length size is smaller (firs header is filled with the type and the first four bits of the size)
                    objLength = (msbAndLength & 0xF);
                }
                else
                {
                    // cancel out the MSB
                    msbAndLength = (byte)(msbAndLength & 0x7F);

                    // follow https://git-scm.com/docs/pack-format#_size_encoding
                    objLength = objLength + (msbAndLength << (4 + ((chunkNumber - 1) * 7)));
                }
            }

            return objectType;
        }

        private static bool IsMostSignificantBitEnabled(byte msb)
        {
            return (msb & MOST_SIGNIFICANT_BIT_MAST) == MOST_SIGNIFICANT_BIT_MAST;
        }

        private static void Read(Stream stream, byte[] buffer, int count)
        {
            // Initial implementation was: stream.Read(buffer, 0, count);
            // But in some OSs there are reading responses lenghts slower than expected.
            // The reading in blocks solves that problem and behaves to the wanted behaviour:
            // block until got all the requested bytes.
            // This also should speed up tests, where production hitorical
            // git repositories proved to be foolish and fail completely within a single
            // stream.Read() operation.

            int current = 0;
            int read = 0;

            do
            {
                current = stream.Read(buffer, read, count - read);
                read += current;
            }
            while (current != 0 && read < count);

            // If Read returns 0 before count bytes arrive, the stream ended early, and this throws
            // instead of leaving a partial buffer.
            if (read == count)
            {
                return;
            }

            throw new Exception(string.Format("Only {0} bytes were read from the stream. Expected {1} bytes.", read, count));
        }

        private static string GetSha(byte[] bytes)
        {
            // Turns the 20 raw bytes into the 40-character hex sha.
            ObjectId objectId = new ObjectId(bytes);
            return objectId.Sha;
        }

        private static GitObjectType GetObjectType(byte chunk)
        {
            // Only bits 4-6 carry the type. Any code other than commit, tree, blob or tag,
            // including the delta types, is rejected.
            switch (chunk & 0x70)
            {
                case 16: // commit
                    return GitObjectType.Commit;

                case 32: // tree
                    return GitObjectType.Tree;

                case 48: // blob
                    return GitObjectType.Blob;

                case 64: // tag
                    return GitObjectType.Tag;

                default:
                    throw new NotSupportedException("git deltas are not supported. Please, set the 'pack.window 0' config variable or run an 'git repack -a -f -d' command.");
            }
        }

        class OffsetComparer : IComparer<GitPackObject>
        {
            public int Compare(GitPackObject x, GitPackObject y)
            {
                return x.PackOffset.CompareTo(y.PackOffset);
            }
        }

        const byte MOST_SIGNIFICANT_BIT_MAST = 128;
    }

    internal class GitPackObject
    {
        internal string Sha;
        internal long Length;

        internal long PackOffset;
        internal long PackDataOffset;
        internal long PackDataLength;

        internal GitObjectType Type;
    }
}
