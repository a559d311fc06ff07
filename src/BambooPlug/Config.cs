/*
 * Holds the server URL, user and password, which ParseConfig fills from JSON.
 */
namespace BambooPlug
{
    public class Config
    {
        public string Url;
        public string User;
        public string Password;
    }
}
