using System.Text;

namespace Codice.CM.Client.Differences.Merge
{
    /// <summary>
    /// A contributor of a merge: its file and the encoding it is read with.
    /// </summary>
    public class MergeFileInfo
    {
        public string FileName;
        public Encoding Encoding;
    }
}
