/*
 * Holds one API key string as a plain settable property.
 */
namespace WebAdmin.WebApi.Models
{
    public class ConnApiKey
    {
        public string Key { get; set; }
    }
}
