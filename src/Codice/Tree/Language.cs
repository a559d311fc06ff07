namespace Codice.Tree
{
    /// <summary>
    /// The languages the semantic parsers read. None (also named TEXT) means no semantic
    /// language: the file is diffed and merged as text. External is a parser configured to run
    /// as its own process.
    /// </summary>
    public enum Language
    {
        None,
        Unknown,
        CSharp,
        VB,
        Java,
        C,
        CPlusPlus,
        PHP,
        External,

        TEXT = None
    }
}
