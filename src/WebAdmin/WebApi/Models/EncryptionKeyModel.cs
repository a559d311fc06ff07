/*
 * Wraps one encryption key string with no JSON name mapping.
 */
namespace WebAdmin.WebApi.Models
{
    public class EncryptionKeyModel
    {
        public string EncryptionKey { get; set; }
    }
}
