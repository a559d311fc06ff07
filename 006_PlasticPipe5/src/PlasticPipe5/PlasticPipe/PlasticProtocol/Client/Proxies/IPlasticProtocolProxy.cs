namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Gives access to the transport used by the proxy.
    /// </summary>
    public interface IPlasticProtocolProxy
    {
        IClientTransport GetTransport();
    }
}
