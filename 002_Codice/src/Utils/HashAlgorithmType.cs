namespace Codice.Utils
{
    /// <summary>
    /// Byte-backed, so a default value is None (zero).
    /// </summary>
    public enum HashAlgorithmType : byte
    {
        None,
        Md5,
        Sha1
    }
}
