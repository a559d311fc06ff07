namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Told by a stub when the request has been read completely from the connection.
    /// </summary>
    public interface IStubReadFinished
    {
        void Notify();
    }
}
