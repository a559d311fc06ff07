namespace Codice.CM.PlasticCacheServer
{
    public static class CacheTmpFilePath
    {
        public const string EXTENSION = ".tmp";

        /// <summary>
        /// For example, ".../1A/1A3F-2" gives ".../1A/1A3F-2.&lt;32 hex digits&gt;.tmp".
        /// DeleteCacheTmpFiles matches files by EXTENSION.
        /// </summary>
        public static string GetForRevision(string revPath)
        {
            // Use a random suffix so two concurrent writers of the same revision never share
            // the same temporary file (which would corrupt the cached entry).
            return revPath + "." + System.Guid.NewGuid().ToString("N") + EXTENSION;
        }
    }
}
