/*
 * Constants for encrypted trigger secrets: a prefix marking encrypted values, the name of the key
 * variable, and the nonce and tag sizes.
 */
namespace Codice.CM.Triggers
{
    public static class WebTriggerEncryptedSecret
    {
        public const string PREFIX = "|EnC|";
        public const string KEY_VARIABLE_NAME = "_privateTriggerEncryptionKey";

        public const int NONCE_SIZE = 12;
        public const int TAG_SIZE = 16;
    }
}
