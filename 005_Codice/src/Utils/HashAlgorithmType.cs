/*
 * Byte-sized hash algorithm choice, where None is the zero default.
 */
namespace Codice.Utils
{
    public enum HashAlgorithmType : byte
    {
        None,
        Md5,
        Sha1,
    }
}
