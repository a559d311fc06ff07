/*
 * Text encodings, including byte-order and BOM variants, with None as zero.
 */
namespace Codice.Client.Common
{
    public enum EncodingType
    {
        None,
        Ansi,
        Ascii,
        Utf7,
        Utf8,
        Utf8WithBom,
        Utf16LittleEndian,
        Utf16BigEndian,
        Utf32LittleEndian,
        Utf32BigEndian
    }
}
