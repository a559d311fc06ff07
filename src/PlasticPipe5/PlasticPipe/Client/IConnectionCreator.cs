/*
 * Creates a client connection to a server, given the host's connection pool.
 */
namespace PlasticPipe5.PlasticPipe.Client
{
    public interface IConnectionCreator
    {
        IClientConnection CreateConnection(PlasticServer url, HostConnectionPool pool);
    }
}
