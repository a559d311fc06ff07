/*
 * Immutable pair of a port and an HTTPS flag, both set once in the constructor.
 */
namespace Codice.CM.Common
{
    public class WebadminAddress
    {
        public readonly int Port;
        public readonly bool IsHttps;

        public WebadminAddress(int port, bool isHttps)
        {
            Port = port;
            IsHttps = isHttps;
        }
    }
}
