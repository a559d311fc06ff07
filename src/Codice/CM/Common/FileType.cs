/*
 * Tells whether a file's content is text, binary or not known.
 */
namespace Codice.CM.Common
{
    public enum FileType
    {
        Unknown,
        Text,
        Binary
    }
}
