namespace Codice.Utils
{
    /// <summary>
    /// Byte-backed, so a default value is None (zero). The byte is what goes on the wire and in
    /// the stores: values 0 to 5 are the known algorithms (SerializeHashInfo rejects anything
    /// above 5), and Unknown marks a hash whose algorithm is not known.
    /// </summary>
    public enum HashAlgorithmType : byte
    {
        None,
        Md5,
        Sha1,
        Xxhash128,
        Sha256,
        GitSha1Oid,
        Unknown = 255
    }
}
