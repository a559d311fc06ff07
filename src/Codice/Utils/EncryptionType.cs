namespace Codice.Utils
{
    /// <summary>
    /// How a mergebot's repository data is encrypted. None and Unencrypted are the same value:
    /// the configuration reads it as None and the repository operations test it as Unencrypted.
    /// </summary>
    public enum EncryptionType
    {
        None = 0,
        Unencrypted = None,
        Aes128,
        Aes192,
        Aes256
    }
}
