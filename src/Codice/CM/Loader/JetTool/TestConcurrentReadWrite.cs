/*
 * Runs an endless read loop or write loop against a memory-mapped file named dummy.dat in the
 * current directory, so two processes started in different modes exercise concurrent access. The
 * file is created when missing and then opened for multiple instances with 61-byte records and
 * .edition, .lastwrite and .lock side files. Each loop holds its pointer for 20 ms, releases it,
 * sleeps 20 ms more and prints the current offset.
 */
using System;
using System.IO;
using System.Threading;

using DatalayerFs;
using DatalayerFs.Serializers;
using Codice.CM.Server;

using SilentActiveAlertTopic = Codice.CM.Server.SilentActiveAlertChannel.SilentActiveAlertTopic;

namespace Codice.CM.Loader.JetTool
{
    internal static class TestConcurrentReadWrite
    {
        internal static void Run(string mode)
        {
            // Only the exact lowercase strings read and write are accepted; null or anything else
            // throws.
            if (mode == null || (mode != "read" && mode != "write"))
            {
                throw new Exception("You need to specify read or write!");
            }

            IMemoryMappedStorageFile mmf = BuildMemoryMappedFile("dummy.dat");

            if (mode == "read")
                Read(mmf);
            else
                Write(mmf);
        }

        static unsafe void Read(IMemoryMappedStorageFile mmf)
        {
            Console.WriteLine("Going to read in an infinite loop...");

            while (true)
            {
                long bytesLength;
                // Only the length is used here; holding the read pointer for a while is what the
                // test exercises.
                mmf.AcquireReadPointer(out bytesLength);
                try
                {
                    Thread.Sleep(20);
                }
                finally
                {
                    mmf.ReleaseReadPointer();
                }

                Thread.Sleep(20);

                Console.WriteLine("read iteration end, file offset: " + bytesLength);
            }
        }

        static unsafe void Write(IMemoryMappedStorageFile mmf)
        {
            Console.WriteLine("Going to write in an infinite loop...");

            RevisionRow rev = new RevisionRow();

            WriteGuid.ToRowField(Guid.Empty, rev.Guid);

            while (true)
            {
                // write 100 rev rows
                int blocks = 100;
                // 100 rows at 61 bytes each means every iteration appends 6100 bytes.
                int bytesToWrite = blocks * 61;
                long offset;
                byte* bytesPointer = mmf.AcquireAppendPointer(bytesToWrite, out offset);
                try
                {
                    // The returned pointer is treated as the mapping's base, so the rows go at
                    // base plus the append offset.
                    RevisionRow* revBuffer = (RevisionRow*)(bytesPointer + offset);

                    for (int i = 0; i < blocks; i++)
                    {
                        *revBuffer = rev;
                        revBuffer++;
                    }

                    Thread.Sleep(20);
                }
                finally
                {
                    mmf.ReleaseAppendPointer(bytesToWrite);
                }

                Thread.Sleep(20);

                Console.WriteLine("write iteration end, file offset: " + offset);
            }
        }

        static IMemoryMappedStorageFile BuildMemoryMappedFile(string file)
        {
            string fullFilePath = Path.GetFullPath(file);
            // An existing dummy.dat is reused, so offsets keep growing across runs.
            if (!File.Exists(fullFilePath))
            {
                MemoryMappedStorageFile.Create(
                    fullFilePath, 3, 64 * 1024);
            }

            return StandardPerfMemoryMappedFile.BuildForMultiInstance(
                fullFilePath,
                3,
                61,
                fullFilePath + ".edition",
                fullFilePath + ".lastwrite",
                fullFilePath + ".lock",
                null,
                SilentActiveAlertTopic.Instance);
        }
    }
}
