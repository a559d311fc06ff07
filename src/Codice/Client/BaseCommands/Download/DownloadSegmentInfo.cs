/*
 * Describes one unit of big-file or raw-file work for the downloader: the file, a segment index,
 * the writer that gets the data and a shared segment counter. Raw files always use segment 0 and
 * no counter. NULL, whose File is null, stands for no segment, and IsNull checks only File.
 */
namespace Codice.Client.BaseCommands.Download
{
    public struct DownloadSegmentInfo
    {
        public readonly DownloadFileInfo File;
        public readonly ulong Segment;
        public readonly ObjectDataWriter Writer;
        public readonly DownloadSegmentCounter SegmentCounter;

        public bool IsNull { get { return File == null; } }

        public DownloadSegmentInfo(
            DownloadFileInfo file,
            ulong segment,
            ObjectDataWriter writer,
            DownloadSegmentCounter segmentCounter)
        {
            File = file;
            Segment = segment;
            Writer = writer;
            SegmentCounter = segmentCounter;
        }

        internal static DownloadSegmentInfo BuildForRawFile(
            DownloadFileInfo fileInfo, ObjectDataWriter writer)
        {
            return new DownloadSegmentInfo(fileInfo, 0, writer, null);
        }

        internal static DownloadSegmentInfo BuildForBigFile(
            DownloadFileInfo fileInfo,
            ulong segment,
            ObjectDataWriter writer,
            DownloadSegmentCounter segmentCounter)
        {
            return new DownloadSegmentInfo(fileInfo, segment, writer, segmentCounter);
        }

        /// <summary>
        /// Sentinel used by DownloaderThreadPool.DownloadInfo to mark an entry that carries no
        /// segment.
        /// </summary>
        public static readonly DownloadSegmentInfo NULL =
            new DownloadSegmentInfo(null, 0, null, null);
    }
}
