/*
 * Fetches a Git pack from a remote into a new GUID-named temporary folder and returns the path of
 * the downloaded .idx file, or null when nothing was downloaded. The constructor hooks three
 * remote events. Progress messages update a Compressing phase, while RequestCommits and Lookup
 * answer negotiation by asking the changeset provider which commits are already synchronized.
 * Dispose deletes the folder, so the returned index path stays valid only until then.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Text;

using LibGit2Sharp;

namespace Codice.Foreign
{
    internal class PackageDownloader
    {
        internal CallBackInformation RequestsCommitsInfo = new CallBackInformation();
        internal CallBackInformation LookupRequestInfo = new CallBackInformation();

        internal PackageDownloader(
            Remote remote,
            IForeignChangesetProvider syncProvider,
            StatusContainer status)
        {
            mSyncProvider = syncProvider;
            mStatus = status;
            mDownloadFolder = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString());

            mRemote = PrepareForNegotiation(remote);
        }

        internal string Download()
        {
            // The Compressing phase is created before downloading because the progress handler
            // writes into it as soon as the remote reports.
            mCompressionPhase = new SyncPhase(PhaseIdentifier.Compressing, false);
            mStatus.Push(mCompressionPhase);
            mStatus.SetDownloadProgress(new DownloadPackageProgress(mRemote));

            DownloadPackage();
            return GetDownloadedPackageIndexPath();
        }

        internal void Dispose()
        {
            TmpFolder.DeleteFolder(mDownloadFolder);
        }

        Remote PrepareForNegotiation(Remote remote)
        {
            remote.Progress += remote_Progress;
            remote.RequestCommits += RequestCommits;
            remote.Lookup += LookupRequest;

            return remote;
        }

        void remote_Progress(object sender, ProgressEventArgs args)
        {
            // Check to see if the message is on the stderr channel. This channel sends progress indication messages if the --progress
            // is specified. Special case the indication of compression progress
            if (args.Channel != Channel.Stderr)
                return;

            // A message such as "Compressing objects: 50% (5/10)" yields current 5, taken from
            // between '(' and '/', and total 10, taken from between '/' and ')'. Any message
            // lacking the keyword or either number is ignored.
            string message = Encoding.ASCII.GetString(args.Data);
            long current = GetNumberFromString(message, '(', '/');
            long total = GetNumberFromString(message, '/', ')');

            if (current == 0 || total == 0)
                return;

            mCompressionPhase.SetStatus(current, total);
        }

        static long GetNumberFromString(string message, char begin, char end)
        {
            if (string.IsNullOrEmpty(message))
                return 0;

            if (!message.Contains(COMPRESSING_KEY))
                return 0;

            int beginIndex = message.IndexOf(begin);
            int endIndex = message.IndexOf(end);

            if (beginIndex == MESSAGE_NOT_FOUND ||
                endIndex == MESSAGE_NOT_FOUND ||
                beginIndex >= endIndex)
                return 0;

            string strNumber = message.Substring(beginIndex + 1, endIndex - beginIndex - 1);

            long number;
            if (!long.TryParse(strNumber, out number))
                return 0;

            return number;
        }

        void DownloadPackage()
        {
            // When the remote needs no pack, nothing is downloaded, and with no .idx present
            // Download returns null.
            if (!mRemote.NeedsPack)
                return;

            mRemote.Download(mDownloadFolder);
        }

        string GetDownloadedPackageIndexPath()
        {
            if (!Directory.Exists(mDownloadFolder))
                return null;

            string[] indexes = Directory.GetFileSystemEntries(mDownloadFolder, "*.idx");

            if (indexes == null || indexes.Length == 0)
                return null;

            Thread.Sleep(1000);

            // Only the first .idx entry found is returned.
            return indexes[0];
        }

        List<ObjectId> RequestCommits(object sender)
        {
            // Offers at most MAX_HAVE (10) recently synchronized SHAs as the commits the local
            // side already has. The elapsed milliseconds and the call count are added to
            // RequestsCommitsInfo.
            long tickCount = Environment.TickCount;
            List<ObjectId> idsHave = new List<ObjectId>();

            List<string> hashHave = mSyncProvider.GetLatestSynchronized(MAX_HAVE);

            foreach (string sha in hashHave)
            {
                idsHave.Add(new ObjectId(sha));
            }

            RequestsCommitsInfo.TimeElapsed += Environment.TickCount - tickCount;
            RequestsCommitsInfo.CallCount++;

            return idsHave;
        }

        public bool LookupRequest(object sender, ObjectId id)
        {
            long tickCount = Environment.TickCount;
            // Tells the remote whether an object is already known, looking it up by its SHA
            // string, and adds its timing to LookupRequestInfo in the same way RequestCommits
            // does.
            bool bExist = mSyncProvider.Exists(id.ToString());

            LookupRequestInfo.TimeElapsed += Environment.TickCount - tickCount;
            LookupRequestInfo.CallCount++;

            return bExist;
        }

        /// <summary>
        /// Holds the accumulated elapsed milliseconds, measured with Environment.TickCount, and the
        /// number of invocations of one negotiation callback.
        /// </summary>
        internal class CallBackInformation
        {
            internal long TimeElapsed;
            internal int CallCount;
        }

        const int MAX_HAVE = 10;

        Remote mRemote;

        string mDownloadFolder;

        IForeignChangesetProvider mSyncProvider;
        StatusContainer mStatus;

        SyncPhase mCompressionPhase;

        const string COMPRESSING_KEY = "Compressing";
        const int MESSAGE_NOT_FOUND = -1;
    }
}
