namespace Codice.Client.BaseCommands.Download
{
    /// <summary>
    /// Shared by the segments of one big file being downloaded (raw files have none). Nothing
    /// in the tree reads it yet: the downloaders that split big files are not part of it.
    /// </summary>
    public class DownloadSegmentCounter
    {
    }
}
