/*
 * Estimates the offset between the local clock and a server's. It reads the server's UTC timestamp
 * between two local readings and shifts it back by half the round trip.
 */
using System;

using Codice.CM.Interfaces;

namespace Codice.CM.Server.Replication
{
    internal class ServerTimeSpanCalculator
    {
        internal static TimeSpan CalculateSpan(IInfoHandler infoHandler)
        {
            long localTimestamp1 = SystemDateTime.GetFullTimestamp();
            long serverTimestamp = infoHandler.GetUtcTimestamp();
            long localTimestamp2 = SystemDateTime.GetFullTimestamp();

            long loopTimestamp = localTimestamp2 - localTimestamp1;

            serverTimestamp -= loopTimestamp / 2;

            // For example, local 1000, server 900, local 1020: the trip is 20, the server is taken
            // as 890 and the span is 110. A positive span means the local clock is ahead.
            long spanTimestamp = localTimestamp1 - serverTimestamp;

            return new TimeSpan(spanTimestamp);
        }

        private ServerTimeSpanCalculator()
        {
        }
    }
}
