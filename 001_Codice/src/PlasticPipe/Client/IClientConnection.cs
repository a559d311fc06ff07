using System;
using System.IO;

namespace PlasticPipe.Client
{
    /// <summary>
    /// One connection to a server, with a control time and byte counters.
    /// </summary>
    public interface IClientConnection
    {
        /// <summary>
        /// The control time is stored and read back through GetControlTime.
        /// </summary>
        void SetControlTime(DateTime controlTime);
        DateTime GetControlTime();

        System.IO.Stream GetStream();

        byte[] GetBuffer();

        bool IsAlive();
        /// <summary>
        /// Release and Cancel are separate ways to end use of the connection.
        /// </summary>
        void Release();
        void Cancel();
        long GetWrittenBytes();
        long GetReadBytes();
    }
}
