/*
 * Counts of files and folders plus a 64-bit total size.
 */
namespace WebAdmin.WebApi.Models
{
    public class ItemCountModel
    {
        public int Files { get; set; }

        public int Folders { get; set; }

        public long TotalSize { get; set; }
    }
}
