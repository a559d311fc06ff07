/*
 * Pairs a path with a flag telling whether the item is a file.
 */
namespace PlasticPipe5.Codice.Nunit.Common
{
    public class ItemToAdd
    {
        public bool IsFile;
        public string Path;

        public ItemToAdd(string path, bool bIsFile)
        {
            Path = path;
            IsFile = bIsFile;
        }
    }
}
