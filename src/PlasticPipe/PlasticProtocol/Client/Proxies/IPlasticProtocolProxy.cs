namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Gives access to the invoker used by the proxy.
    /// </summary>
    public interface IPlasticProtocolProxy
    {
        IInvokeMethod GetInvokeMethod();
    }
}
