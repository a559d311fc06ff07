/*
 * Measures the clock offset between this server and a remote one, running the remote call with the
 * remote organization's credentials. Asking about this same server returns zero without any remote
 * call.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using PlasticPipe;

namespace Codice.CM.Server.Replication
{
    internal static class CalculateServersTimeOffset
    {
        internal static TimeSpan Calculate(string remoteOrg, string server, Credentials remoteCreds)
        {
            if (ServerSettings.Get().IsSameServer(server))
                return TimeSpan.Zero;

            IInfoHandler infoHandler = ServiceLocator.GetRemoteService<IInfoHandler>(
                ServiceLocator.GetBuildPlasticServer().FromString(server));

            TimeSpan result = RunRemoteCall.Run<TimeSpan>(
                remoteOrg, remoteCreds, Constants.IMPLICIT_TRANSACTION,
                delegate()
                {
                    return ServerTimeSpanCalculator.CalculateSpan(infoHandler);
                });

            // Offsets under one minute in either direction count as noise. For example, a measured
            // -45 s returns zero, while 75 s is returned unchanged.
            if (Math.Abs(result.TotalSeconds) < 60)
                return TimeSpan.Zero;

            return result;
        }
    }
}
