using System;

using Codice.Accelerator.DatalayerFs;
using Codice.CM.Server;

namespace Codice.Accelerator.Data
{
    /// <summary>
    /// Static holder for the single key-value FsDatalayer instance, built from the server's
    /// storage configuration. The factories reach it through Fs(), so they throw while it is
    /// unset.
    /// </summary>
    public static class Datalayer
    {
        public static void Initialize(IActiveAlertChannel activeAlertChannel)
        {
            FsDatalayer previousDatalayer = mFsDatalayer;

            mFsDatalayer = FsDatalayer.BuildFromFsConf(
                ServerConf.Get().GetFsConfFilePath(), activeAlertChannel);

            if (previousDatalayer != null)
                previousDatalayer.CloseAllFiles();
        }

        public static void CloseAllConnections()
        {
            FsDatalayer dl = mFsDatalayer;
            if (dl == null)
                return;

            dl.CloseAllFiles();
        }

        internal static FsDatalayer Fs()
        {
            FsDatalayer dl = mFsDatalayer;
            if (dl == null)
                throw new Exception("Accelerator storage is not initialized");

            return dl;
        }

        static volatile FsDatalayer mFsDatalayer;
    }
}
