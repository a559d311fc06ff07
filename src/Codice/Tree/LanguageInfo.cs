namespace Codice.Tree
{
    /// <summary>
    /// The language of a file and its extension: an External language is found by extension in
    /// externalparsers.conf.
    /// </summary>
    public class LanguageInfo
    {
        public Language Language { get; private set; }

        public string Extension { get; private set; }

        public LanguageInfo(Language language, string extension)
        {
            Language = language;
            Extension = extension;
        }
    }
}
