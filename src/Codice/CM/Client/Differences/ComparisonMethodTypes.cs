namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// What a line comparison ignores. The values index BaseLine's table of characters to strip,
    /// so their order is fixed. ExactMatch and IgnoreEOLandWhitespaces are other names of
    /// NotIgnore and IgnoreEolWhiteSpaces.
    /// </summary>
    public enum ComparisonMethodTypes
    {
        IgnoreEol = 0,
        IgnoreWhiteSpaces = 1,
        IgnoreEolWhiteSpaces = 2,
        NotIgnore = 3,

        ExactMatch = NotIgnore,
        IgnoreEOLandWhitespaces = IgnoreEolWhiteSpaces
    }
}
