/*
 * On Windows, asks a socket to take the loopback fast path through an IOControl call with input
 * value 1. After the first failure, a static flag makes every later call return without trying.
 * Each success is logged.
 */
using System;
using System.Net.Sockets;

using Codice.LogWrapper;
using Codice.Utils;

namespace PlasticPipe
{
    public static class EnableTcpFastPath
    {
        public static void Enable(Socket s)
        {
            if (!PlatformIdentifier.IsWindows())
                return;

            // Once any socket has failed, no other socket gets the option set for the rest of the
            // process.
            if (mbDontTryToEnableAgain)
                return;

            // A 4-byte integer 1 in machine byte order, which turns the option on.
            byte[] optionInValue = BitConverter.GetBytes(1);

            try
            {
                s.IOControl(SIO_LOOPBACK_FAST_PATH, optionInValue, null);
                mLog.Info("Tcp Fast Path enabled");
            }
            catch (SystemException ex)
            {
                mbDontTryToEnableAgain = true;
                mLog.ErrorFormat("Setting Loopback Fast Path Failed. {0}", ex.Message);
            }
        }

        const int SIO_LOOPBACK_FAST_PATH = unchecked((int)0x98000010);

        static bool mbDontTryToEnableAgain = false;

        static readonly ILog mLog = LogManager.GetLogger("networkserver");
    }
}
