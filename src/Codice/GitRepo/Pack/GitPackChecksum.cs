/*
 * Checks a Git pack file against its own trailing checksum: it hashes every byte except the last
 * 20 with SHA-1 and compares the result with those 20 stored bytes. Verify opens one read stream
 * that both helpers share, so the order of the calls matters.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Codice.GitRepo.Pack
{
    internal static class GitPackChecksum
    {
        internal static void Verify(string packFile)
        {
            byte[] calculatedChecksum;
            byte[] receivedChecksum;

            using (FileStream stream = new FileStream(packFile, FileMode.Open, FileAccess.Read))
            {
                // This call must run first. It reads exactly Length - 20 bytes and leaves the
                // stream positioned at the start of the stored checksum, which is where
                // ReadPackChecksum starts reading.
                calculatedChecksum = CalculatePackChecksum(stream);
                receivedChecksum = ReadPackChecksum(stream);
            }

            for (int i = 0; i < CHECKSUM_SIZE; i++)
            {
                if (calculatedChecksum[i] == receivedChecksum[i])
                    continue;

                // Any single differing byte among the 20 fails the whole check.
                throw new Exception("The pack file is corrupt, checksum does not match. Please retry the operation.");
            }
        }

        private static byte[] CalculatePackChecksum(Stream stream)
        {
            // This code reads the entire stream all the way back and computes a new checksum with the
            // current content.
            using (SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider())
            {
                // A file shorter than 20 bytes is rejected. A file of exactly 20 bytes hashes no
                // data at all.
                long toRead = stream.Length - CHECKSUM_SIZE;
                if (toRead < 0)
                    throw new Exception("the pack file doesn't have the minimun legnth");

                long read = 0;
                byte[] buffer = new byte[1024 * 1024];

                while (read < toRead)
                {
                    long remaining = toRead - read;
                    // Each read is capped at the 1 MiB buffer. For example, toRead = 3,000,000 is
                    // read as 1,048,576, then 1,048,576, then 902,848 bytes.
                    int toReadNow = buffer.Length < remaining ? buffer.Length : Convert.ToInt32(remaining);
                    int readNow = stream.Read(buffer, 0, toReadNow);

                    read += readNow;
                    sha1.TransformBlock(buffer, 0, readNow, buffer, 0);
                }

                // Finishing with an empty final block completes the hash over the bytes already
                // fed in, so that Hash can be read.
                sha1.TransformFinalBlock(new byte[0], 0, 0);

                return sha1.Hash;
            }
        }

        private static byte[] ReadPackChecksum(Stream stream)
        {
            byte[] checksum = new byte[CHECKSUM_SIZE];
            int currentRead = 0;

            while (currentRead < CHECKSUM_SIZE)
            {
                int remaining = CHECKSUM_SIZE - currentRead;
                int readNow = stream.Read(checksum, currentRead, remaining);

                currentRead += readNow;
            }

            return checksum;
        }

        const int CHECKSUM_SIZE = 20;
    }
}
