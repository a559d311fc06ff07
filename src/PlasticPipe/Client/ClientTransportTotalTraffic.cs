/*
 * Accumulates the bytes sent and received over a series of calls, each made on one connection.
 * BeginCall snapshots the connection's counters and makes that call current; EndCall adds the
 * difference from the snapshot to the running total. GetTotal also counts the unfinished current
 * call, and only one call is tracked at a time, under one lock.
 */
using System.Net.Sockets;

using log4net;

namespace PlasticPipe.Client
{
    public class ClientTransportTotalTraffic
    {
        public Traffic BeginCall(IClientConnection connection)
        {
            lock (mLock)
            {
                mCurrentConnection = connection;

                Traffic startTraffic = new Traffic(
                    connection.GetSentBytes(), connection.GetRecvBytes());

                mCurrentConnStartTraffic = startTraffic;
                return startTraffic;
            }
        }

        public void EndCall(IClientConnection conn, Traffic start)
        {
            lock (mLock)
            {
                // Example: the start snapshot had 1000 bytes received and the connection now
                // reports 1600, so 600 bytes are added to the total.
                mTotalTraffic.RecvBytes +=
                    conn.GetRecvBytes() - start.RecvBytes;

                mTotalTraffic.SentBytes += 
                    conn.GetSentBytes() - start.SentBytes;

                mCurrentConnection = null;
            }
        }

        public Traffic GetTotal()
        {
            lock (mLock)
            {
                if (mCurrentConnection == null)
                    return mTotalTraffic;

                // Adds the current connection's progress since BeginCall without changing the
                // stored total.
                return new Traffic(
                    mTotalTraffic.SentBytes +
                    mCurrentConnection.GetSentBytes() -
                    mCurrentConnStartTraffic.SentBytes,
                    mTotalTraffic.RecvBytes +
                    mCurrentConnection.GetRecvBytes() -
                    mCurrentConnStartTraffic.RecvBytes);
            }
        }

        object mLock = new object();

        IClientConnection mCurrentConnection;

        Traffic mCurrentConnStartTraffic;
        Traffic mTotalTraffic;
    }
}
