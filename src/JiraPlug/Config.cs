/*
 * Holds a URL, a user name and a password in public fields.
 */
namespace JiraPlug
{
    public class Config
    {
        public string Url;

        public string User;

        public string Password;
    }
}
