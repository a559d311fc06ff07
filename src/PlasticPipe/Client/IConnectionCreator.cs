/*
 * Declares a factory creating a client connection from a server, pool, millisecond timeout and
 * revocation flag.
 */
namespace PlasticPipe.Client
{
    public interface IConnectionCreator
    {
        IClientConnection CreateConnection(PlasticServer url, HostConnectionPool pool, int connTimeoutMillisec, bool bCheckSslCertificateRevocation);
    }
}
