using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Codice.GitRepo.Pack
{
    /// <summary>
    /// Writes a version 2 git pack to a stream from object files stored under objectsFolder. Call
    /// order: WriteHeaders, then Add for each object, then Flush once. The stream must be readable
    /// and seekable, because Flush rewrites the count and rereads everything to hash it.
    /// </summary>
    internal class GitPackBuilder
    {
        internal GitPackBuilder(Stream stream, string objectsFolder)
        {
            mPackStream = stream;
            mObjectsFolder = objectsFolder;

            mShaProvider.Initialize();
        }

        internal void WriteHeaders()
        {
            WritePackBytes(Encoding.ASCII.GetBytes("PACK"), 0, 4); // pack signature
            WritePackBytes(new byte[] { 0, 0, 0, 2 }, 0, 4);       // version, in this case number two
            // Written as zero here and patched by WriteCount in Flush, once the number of distinct
            // objects is known.
            WritePackBytes(new byte[] { 0, 0, 0, 0 }, 0, 4);       // number of objects placeholder
        }

        internal void Add(string sha)
        {
            if (mPackedCache.ContainsKey(sha))
            {
                // The object is already inside the package file, it doesn't need to be processed again.
                return;
            }

            // The sha is registered before writing, so the cache count equals the number of
            // distinct objects written. A duplicate sha adds nothing to the pack or to the count.
            mPackedCache.Add(sha, null);

            this.WriteObjectInPackage(sha);
        }

        internal void Flush()
        {
            // The count must be patched before hashing, because the trailing SHA-1 also covers the
            // header bytes.
            this.WriteCount(mPackedCache.Count, mPackStream);

            var checksum = this.CalculatePackSha(mShaProvider, mPackStream);

            // The 20-byte checksum is appended after the hashed content and is not part of it.
            this.WritePackBytes(checksum, 0, checksum.Length);
        }

        private void WriteObjectInPackage(string sha)
        {
            // find the corresponding object file and stream it into the packfile
            string objectFilePath = this.GetObjectFilePath(sha);

            using (FileStream zStream = new FileStream(objectFilePath, FileMode.Open, FileAccess.Read))
            {
                // The first 20 bytes must hold the whole '<type> <size>\0' header. Bytes after the
                // '\0' in this buffer are already object data and are written right after the pack
                // object header.
                byte[] headerBuffer = new byte[20];
                int count = zStream.Read(headerBuffer, 0, headerBuffer.Length);

                ObjectMetadata metadata = this.ReadHeader(headerBuffer);

                this.WriteObjectHeader(metadata);

                this.WritePackBytes(headerBuffer, metadata.DataIndex, count - metadata.DataIndex);

                // Copies the rest of the file in 8 KB chunks and stops when Read returns 0.
                while (count != 0)
                {
                    count = zStream.Read(ObjectDataBuffer, 0, ObjectDataBuffer.Length);
                    this.WritePackBytes(ObjectDataBuffer, 0, count);
                }
            }
        }

        private ObjectMetadata ReadHeader(byte[] headerBytes)
        {
            string header = Encoding.ASCII.GetString(headerBytes);
            int idx = header.IndexOf('\0');
            if (idx == -1)
                throw new NotSupportedException(string.Format("git header '{0}' unexpected", header));
            header = header.Substring(0, idx);

            string[] splitHeader = header.Split(' ');

            bool isValidHeader = splitHeader.Length == 2;
            ObjectMetadata metadata = new ObjectMetadata();
            // Length is the size declared in the file header, e.g. 'blob 100' gives 100.
            isValidHeader &= long.TryParse(splitHeader[1], out metadata.Length);

            if (!isValidHeader)
                throw new NotSupportedException(string.Format("git header '{0}' is not supported", header));

            metadata.Type = GetObjectType(splitHeader[0]);
            metadata.DataIndex = idx + 1; // +1 is skipping the '\0'

            return metadata;
        }

        private void WriteObjectHeader(ObjectMetadata metadata)
        {
            long obejctSize = metadata.Length;

            // This parsing is kind of strange. It is NOT a 4bytes size, it is a variable length one with lots of constraints.
            // The object header has the type and size in the compact encoding defined here:
            // https://git-scm.com/docs/pack-format/2.21.0
            // It is a variable byte length encoding, so, we need to allocate an array with all the needed byte digits.
            int expectedBytesFromSize = this.GetLengthChunksCount(obejctSize);
            // Example: a 100-byte blob needs 2 bytes. The first is 128 | 48 | (100 & 0xf = 4) =
            // 180. The second is 100 >> 4 = 6, with no continuation bit.
            byte[] bufferHeader = new byte[expectedBytesFromSize];
            for (int i = 0; i < expectedBytesFromSize; i++)
            {
                byte objectTypeAndSize = 0;
                bool isNotLastByte = i < (expectedBytesFromSize - 1);
                bool isFirstByte = i == 0;

                if (isNotLastByte)
                {
                    // Set the most significant bit, when the object header contains more than one chunk.
                    // (when the object size doesn't have room in the first header chunk)
                    objectTypeAndSize = 128;
                }

                if (isFirstByte)
                {
                    // The header field contains the object type and size in its first byte and it has
                    // the form: MTTTSSSS. M for most significant bit, T for the object type, S for size
                    objectTypeAndSize |= this.GetByteTypeMask(metadata.Type);
                    objectTypeAndSize |= (byte)(obejctSize & 0xf);
                    obejctSize >>= 4;
                }
                else
                {
                    // Add 7 bits from size to type + size byte of the header
                    objectTypeAndSize |= (byte)(obejctSize & 0x7f);
                    obejctSize >>= 7;
                }

                bufferHeader[i] = objectTypeAndSize;
            }

            this.WritePackBytes(bufferHeader, 0, bufferHeader.Length);
        }

        private void WriteCount(int count, Stream stream)
        {
            long mainPosition = stream.Position;

            // Jump the 'Signature' and 'Version' bytes
            stream.Position = 8;

            // The pack stores the count big-endian, so the bytes are reversed on little-endian
            // machines. The position is restored afterwards, so later writes continue at the end.
            byte[] chars = BitConverter.GetBytes(count);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(chars);

            stream.Write(chars, 0, 4);

            stream.Position = mainPosition;
        }

        private byte[] CalculatePackSha(SHA1CryptoServiceProvider shaProvider, Stream stream)
        {
            // Since we don't have yet all the streamed content, manipulating the 'internal' pointer
            // will result in a wrong SHA
            // https://en.wikipedia.org/wiki/Tee_(command)
            // The idea is the same as tee, the content is modified while streamed, adding the
            // entire byte array length would cause a wrong SHA

            long currentPosition = stream.Position;

            // Hashing runs from byte 0 up to the position reached before this call. It therefore
            // covers the signature, version, patched count and all objects.
            stream.Position = 0;

            while (mPackStream.Position < currentPosition)
            {
                int result = mPackStream.Read(ObjectDataBuffer, 0, ObjectDataBuffer.Length);
                mShaProvider.TransformBlock(ObjectDataBuffer, 0, result, ObjectDataBuffer, 0);
            }

            mShaProvider.TransformFinalBlock(new byte[0], 0, 0);

            return mShaProvider.Hash;
        }

        // The write/read logic is naive. It assumes that everything was writen!
        private void WritePackBytes(byte[] buffer, int offset, int length)
        {
            mPackStream.Write(buffer, offset, length);
        }

        /// <summary>
        /// Number of header bytes for a size: 4 bits fit in the first byte and 7 in each later one.
        /// E.g. 15 gives 1, 100 gives 2, and 5000 gives 3 (5000 &gt;&gt; 4 = 312, 312 &gt;&gt; 7 =
        /// 2, 2 &gt;&gt; 7 = 0).
        /// </summary>
        private int GetLengthChunksCount(long size)
        {
            int idx = 1;

            size >>= 4;
            while (size != 0)
            {
                size >>= 7;
                ++idx;
            }

            return idx;
        }

        private string GetObjectFilePath(string sha)
        {
            // Maps 'ab12...' to objectsFolder/ab/12.... The sha must have at least two characters.
            return Path.Combine(
                mObjectsFolder,
                Path.Combine(sha.Substring(0, 2), sha.Substring(2)));
        }

        private GitObjectType GetObjectType(string type)
        {
            switch (type)
            {
                case "blob":
                    return GitObjectType.Blob;

                case "tree":
                    return GitObjectType.Tree;

                case "commit":
                    return GitObjectType.Commit;

                case "tag":
                    return GitObjectType.Tag;

                default:
                    throw new NotSupportedException(string.Format(
                        "git type '{0}' is not supported", type));
            }
        }

        private byte GetByteTypeMask(GitObjectType type)
        {
            // The type code is shifted into bits 4-6 of the first header byte: commit 1, tree 2,
            // blob 3, tag 4. GitPackReader.GetObjectType decodes the same values.
            switch (type)
            {
                case GitObjectType.Commit:
                    return 16;

                case GitObjectType.Tree:
                    return 32;

                case GitObjectType.Blob:
                    return 48;

                case GitObjectType.Tag:
                    return 64;

                default:
                    throw new NotSupportedException(string.Format(
                        "git type '{0}' is not supported", type));
            }
        }

        private enum GitObjectType
        {
            Commit,
            Blob,
            Tree,
            Tag
        }

        private class ObjectMetadata
        {
            internal GitObjectType Type;
            internal long Length;
            internal int DataIndex;
        }

        Stream mPackStream;
        string mObjectsFolder;

        // ALWAYS use ObjectDataBuffer inside of Add method
        // since its also used inside of CalculatePackSha
        byte[] ObjectDataBuffer = new byte[8192];

        /// <summary>
        /// Only the keys matter; the values are always null.
        /// </summary>
        Dictionary<string, object> mPackedCache = new Dictionary<string, object>();
        SHA1CryptoServiceProvider mShaProvider = new SHA1CryptoServiceProvider();
    }
}
