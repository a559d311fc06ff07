namespace PlasticPipe.Server
{
    /// <summary>
    /// A listener that NetworkControl can pause, restart and stop.
    /// </summary>
    public interface INetworkControl
    {
        void PauseAccept();

        void RestartAccept();

        void Stop();
    }
}
