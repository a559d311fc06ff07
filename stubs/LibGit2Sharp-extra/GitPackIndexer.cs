// Part of the stand-in for the git protocol server of the LibGit2Sharp build the code was written
// against (see GitServer.cs): reads one pushed pack from the client stream, finding where it ends
// by walking its object headers and compressed data, and hands it to the git_indexer of the
// native libgit2 that ships with the served LibGit2Sharp package, which writes the .pack and .idx.
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace LibGit2Sharp
{
    internal static class GitPackIndexer
    {
        /// <summary>
        /// Returns the path of the .idx written into folder.
        /// </summary>
        internal static string ReceiveAndIndex(Stream input, string folder)
        {
            return ReceiveAndIndex(input, folder, null);
        }

        /// <summary>
        /// progress gets the total and received object counts as the pack arrives.
        /// </summary>
        internal static string ReceiveAndIndex(Stream input, string folder, Action<long, long> progress)
        {
            NativeIndexer indexer = new NativeIndexer(folder, progress);
            try
            {
                PackBoundaryReader reader = new PackBoundaryReader(input, indexer);
                reader.ReadPack();
                indexer.Commit();

                return Path.Combine(folder, "pack-" + indexer.GetName() + ".idx");
            }
            finally
            {
                indexer.Dispose();
            }
        }

        class PackBoundaryReader : Stream
        {
            internal PackBoundaryReader(Stream input, NativeIndexer indexer)
            {
                mInput = input;
                mIndexer = indexer;
            }

            internal void ReadPack()
            {
                byte[] header = ReadBytes(12);
                if (Encoding.ASCII.GetString(header, 0, 4) != "PACK")
                    throw new InvalidDataException("The pushed data is not a git pack");

                uint count = (uint)(header[8] << 24 | header[9] << 16 | header[10] << 8 | header[11]);

                for (uint i = 0; i < count; i++)
                    SkipObject();

                ReadBytes(20);
                FlushPending();
            }

            void SkipObject()
            {
                int b = ReadOne();
                int type = (b >> 4) & 7;
                while ((b & 0x80) != 0)
                    b = ReadOne();

                if (type == OFS_DELTA)
                {
                    do
                    {
                        b = ReadOne();
                    } while ((b & 0x80) != 0);
                }
                else if (type == REF_DELTA)
                {
                    ReadBytes(20);
                }

                // One byte is handed at a time, so the inflater takes exactly the compressed data.
                mOneByteReads = true;
                using (ZLibStream zlib = new ZLibStream(this, CompressionMode.Decompress, true))
                {
                    byte[] discard = new byte[8192];
                    while (zlib.Read(discard, 0, discard.Length) > 0)
                    {
                    }
                }
                mOneByteReads = false;
            }

            byte[] ReadBytes(int count)
            {
                byte[] result = new byte[count];
                for (int i = 0; i < count; i++)
                    result[i] = (byte)ReadOne();
                return result;
            }

            int ReadOne()
            {
                if (mBufferPos == mBufferLength)
                {
                    FlushPending();
                    mBufferLength = mInput.Read(mBuffer, 0, mBuffer.Length);
                    mBufferPos = 0;
                    mPendingStart = 0;
                    if (mBufferLength <= 0)
                        throw new EndOfStreamException("The pushed pack ended early");
                }

                return mBuffer[mBufferPos++];
            }

            void FlushPending()
            {
                if (mBufferPos > mPendingStart)
                    mIndexer.Append(mBuffer, mPendingStart, mBufferPos - mPendingStart);
                mPendingStart = mBufferPos;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (count == 0)
                    return 0;

                int toRead = mOneByteReads ? 1 : count;
                for (int i = 0; i < toRead; i++)
                    buffer[offset + i] = (byte)ReadOne();
                return toRead;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

            readonly Stream mInput;
            readonly NativeIndexer mIndexer;
            readonly byte[] mBuffer = new byte[65536];
            int mBufferPos;
            int mBufferLength;
            int mPendingStart;
            bool mOneByteReads;

            const int OFS_DELTA = 6;
            const int REF_DELTA = 7;
        }

        class NativeIndexer : IDisposable
        {
            internal NativeIndexer(string folder, Action<long, long> progress)
            {
                mProgress = progress;
                // Zeroed, so the counters read before the first append are 0.
                for (int i = 0; i < STATS_SIZE; i++)
                    Marshal.WriteByte(mStats, i, 0);

                // The indexer gets no object database, so it can only resolve deltas whose bases
                // are in the same pack; libgit2 needs an object database to complete a thin pack.
                Check(mNew(out mHandle, folder, 0, IntPtr.Zero, IntPtr.Zero), "git_indexer_new");
            }

            internal void Append(byte[] data, int offset, int count)
            {
                byte[] chunk = data;
                if (offset != 0 || count != data.Length)
                {
                    chunk = new byte[count];
                    Buffer.BlockCopy(data, offset, chunk, 0, count);
                }

                Check(mAppend(mHandle, chunk, (UIntPtr)count, mStats), "git_indexer_append");

                // total_objects and received_objects lead git_indexer_progress.
                if (mProgress != null)
                    mProgress((uint)Marshal.ReadInt32(mStats, 0), (uint)Marshal.ReadInt32(mStats, 8));
            }

            internal void Commit()
            {
                Check(mCommit(mHandle, mStats), "git_indexer_commit");
            }

            internal string GetName()
            {
                return Marshal.PtrToStringUTF8(mName(mHandle));
            }

            public void Dispose()
            {
                if (mHandle != IntPtr.Zero)
                    mFree(mHandle);
                mHandle = IntPtr.Zero;
                Marshal.FreeHGlobal(mStats);
            }

            static void Check(int result, string function)
            {
                if (result < 0)
                    throw new LibGit2SharpException(string.Format(
                        "{0} failed indexing the pushed pack (error {1})", function, result));
            }

            static T GetFunction<T>(string name)
            {
                return Marshal.GetDelegateForFunctionPointer<T>(
                    NativeLibrary.GetExport(mLibrary, name));
            }

            static IntPtr LoadLibrary()
            {
                // Makes the served package load and initialize its native library first.
                string version = GlobalSettings.Version.ToString();

                Assembly assembly = typeof(Repository).Assembly;
                FieldInfo nameField = assembly.GetType("LibGit2Sharp.Core.NativeDllName")
                    .GetField("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                return NativeLibrary.Load((string)nameField.GetValue(null), assembly, null);
            }

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            delegate int IndexerNew(
                out IntPtr indexer,
                [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
                uint mode,
                IntPtr odb,
                IntPtr options);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            delegate int IndexerAppend(IntPtr indexer, byte[] data, UIntPtr size, IntPtr stats);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            delegate int IndexerCommit(IntPtr indexer, IntPtr stats);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            delegate IntPtr IndexerName(IntPtr indexer);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            delegate void IndexerFree(IntPtr indexer);

            IntPtr mHandle;
            readonly Action<long, long> mProgress;
            readonly IntPtr mStats = Marshal.AllocHGlobal(STATS_SIZE);

            // git_indexer_progress: seven unsigned ints and a size_t, with room to spare.
            const int STATS_SIZE = 64;

            static readonly IntPtr mLibrary = LoadLibrary();
            static readonly IndexerNew mNew = GetFunction<IndexerNew>("git_indexer_new");
            static readonly IndexerAppend mAppend = GetFunction<IndexerAppend>("git_indexer_append");
            static readonly IndexerCommit mCommit = GetFunction<IndexerCommit>("git_indexer_commit");
            static readonly IndexerName mName = GetFunction<IndexerName>("git_indexer_name");
            static readonly IndexerFree mFree = GetFunction<IndexerFree>("git_indexer_free");
        }
    }
}
