using System.Text;

using Codice.Tree;

namespace Codice.CM.SemanticMerge.MultiFile
{
    /// <summary>
    /// One file of a multi-file merge: its item and the temporary files that hold its base,
    /// source and destination contents (null where that contributor has no revision). The paths
    /// keep the file's extension, which picks the parser.
    /// </summary>
    public class MergeMoveContributor
    {
        public long ItemId { get; private set; }
        public Language Language { get; private set; }
        public string BasePath { get; private set; }
        public string SrcPath { get; private set; }
        public string DstPath { get; private set; }
        public Encoding ResultEncoding { get; set; }

        public MergeMoveContributor(
            long itemId,
            Language language,
            string basePath,
            string srcPath,
            string dstPath,
            Encoding resultEncoding)
        {
            ItemId = itemId;
            Language = language;
            BasePath = basePath;
            SrcPath = srcPath;
            DstPath = dstPath;
            ResultEncoding = resultEncoding;
        }
    }
}
