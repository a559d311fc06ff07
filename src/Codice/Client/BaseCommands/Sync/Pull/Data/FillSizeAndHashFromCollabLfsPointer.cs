/*
 * Reads pointer text files from disk to fill in the size and MD5 hash of checkin data entries that
 * arrive without a hash. FillParallel spreads the list over at most numThreads workers, and each
 * worker runs Fill on one entry, writing Size and Hash back onto that same object. Entries that
 * already carry a hash are left as they are. A read or parse failure is logged along with the file
 * content and rethrown, so Parallel.ForEach surfaces it wrapped in an AggregateException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using Codice.Client.BaseCommands.Sync.Pull.Trees;
using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    public class FillSizeAndHashFromCollabLfsPointer
    {
        static readonly ILog mLog = Codice.LogWrapper.LogManager.GetLogger("CalculateCollabBlobHashes");
        const int MD5_HASH_LENGTH = 16;

        public static void FillParallel(
            IList<GitPullerNewDataCheckinData> newData,
            int numThreads)
        {
            ParallelOptions options = new ParallelOptions();
            // Zero is rejected by ParallelOptions, while -1 removes the cap.
            options.MaxDegreeOfParallelism = numThreads;

            Parallel.ForEach(newData, options, Fill);
        }

        static void Fill(GitPullerNewDataCheckinData ciData)
        {
            try
            {
                // An entry that already has a hash needs no file read.
                if (!ciData.Hash.IsEmpty)
                    return;

                if (string.IsNullOrEmpty(ciData.DiskPath))
                {
                    mLog.Fatal("Found new checkin data both without Hash and DiskPath!");
                    return;
                }

                string md5 = string.Empty;
                string size = string.Empty;
                string ucMd5 = string.Empty;
                string line = null;

                // FileShare.ReadWrite lets the file open even while another handle is writing it.
                using (FileStream fileStream = new FileStream(
                    ciData.DiskPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (StreamReader file = new StreamReader(fileStream))
                    {
                        // Lines matching none of the three prefixes are skipped, and if a prefix
                        // repeats, the last value wins.
                        while ((line = file.ReadLine()) != null)
                        {
                            if (line.StartsWith("oid md5:"))
                            {
                                // The 8-character prefix is cut off, so "oid md5:a1b2" yields
                                // "a1b2", just as "size 42" yields "42".
                                md5 = line.Substring(8);
                                continue;
                            }

                            if (line.StartsWith("size "))
                            {
                                size = line.Substring(5);
                                continue;
                            }

                            if (line.StartsWith("uc_md5 "))
                            {
                                ucMd5 = line.Substring(7);
                                continue;
                            }
                        }
                    }
                }

                // A mismatch is only logged, and the oid value is still the one stored.
                if (md5 != ucMd5)
                {
                    mLog.FatalFormat(
                        "Found a blob in which oidMd5 and ucMd5 don't match!{0}" +
                        "oidMd5: {1}{0}" +
                        "ucMd5: {2}{0}",
                        Environment.NewLine,
                        md5,
                        ucMd5);
                }

                // An empty size or non-hex md5 makes these parses throw, which sends control to
                // the catch.
                ciData.Size = long.Parse(size);
                ciData.Hash = new HashInfo(
                    HashAlgorithmType.Md5, Convert.FromHexString(md5));
            }
            catch (Exception ex)
            {
                mLog.FatalFormat(
                    "There was an error parsing the blob content: {1}{0}" +
                    "Blob content:{0}{2}",
                    Environment.NewLine, ex.Message, File.ReadAllText(ciData.DiskPath));
                mLog.DebugFormat(
                    "StackTrace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
                throw;
            }
        }
    }
}
