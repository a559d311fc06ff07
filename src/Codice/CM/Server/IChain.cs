namespace Codice.CM.Server
{
    /// <summary>
    /// A link of the handler chain that ServerLoader builds: each source object is handed the
    /// destination object it forwards the calls of one interface to.
    /// </summary>
    public interface IChain
    {
        void Chain(object dst, string interfaceName);
    }
}
