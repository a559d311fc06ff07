using System;

namespace PlasticPipe.Client
{
    /// <summary>
    /// One connection to a server, with a control time and byte counters.
    /// </summary>
    public interface IClientConnection
    {
        /// <summary>
        /// The control time is stored and read back through GetControlTime; the pool uses it to
        /// drop connections idle for too long.
        /// </summary>
        void SetControlTime(DateTime controlTime);
        DateTime GetControlTime();

        bool IsAlive();

        /// <summary>
        /// Release gives the connection back to its pool for reuse; Cancel drops it from the pool
        /// and closes it; Close only closes the socket.
        /// </summary>
        void Release();
        void Cancel();
        void Close();

        long GetSentBytes();
        long GetRecvBytes();
    }
}
