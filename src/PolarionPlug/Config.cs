/*
 * Plain holder for the server URL and credentials that ParseConfig fills from JSON text.
 */
using Newtonsoft.Json;

namespace PolarionPlug
{
    public class Config
    {
        public string Url;
        public string User;
        public string Password;
    }
}
