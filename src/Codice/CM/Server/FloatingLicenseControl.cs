/*
 * Hands out a limited number of time-limited license spots to users, keyed by the Data string of
 * each user's SEID. A queue keeps spots in the order they were granted or renewed, and a
 * dictionary finds a user's spot; both change together under one lock. Expired spots are removed
 * lazily, only inside ReserveSpot, and never on a timer.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public class FloatingLicenseControl
    {
        public class Spot
        {
            public SEID User;
            internal DateTime Expiration;
        }

        public FloatingLicenseControl(int maxSpots, int leaseTimeInMinutes)
        {
            mMaxSpots = maxSpots;
            mLeaseTimeInMinutes = leaseTimeInMinutes;
        }

        public void SetTimeForTesting(DateTime now)
        {
            mTime = now;
        }

        public void ReserveSpot(SEID user)
        {
            lock(mLock)
            {
                DateTime now = GetTime();

                Spot spot;
                if (!mSpotsByUser.TryGetValue(user.Data, out spot))
                {
                    if (mReservedSpots.Count < mMaxSpots)
                    {
                        AddSpot(user, now);
                        return;
                    }
                    // When every spot is taken, only the head of the queue is checked, because it
                    // is the oldest grant. For example, with max 2 and a 10 minute lease, A at 0
                    // and B at 5 fill both spots. C at 8 is refused because A lasts until 10,
                    // while C at 12 replaces A and holds its spot until 22.
                    if (!Expired(mReservedSpots.Peek(), now))
                    {
                        mLog.WarnFormat("{0} can't be activated because there are not free spots", user.Data);
                        throw new CmException("USERS_EXCEEDED");
                    }
                    RemoveFirstSpot();
                    AddSpot(user, now);
                    return;
                }

                // spot already exists
                if (!Expired(spot, now))
                {
                    // A spot that is still valid is kept, and its lease is not extended.
                    return;
                }
                // Spots ahead of this one were queued earlier, so they are treated as expired and
                // dropped before this spot is re-queued at the back.
                RemoveSpotsUntil(spot);
                RenewSpot(spot, now);
            }
        }

        public List<SEID> GetReservedSeids()
        {
            lock(mLock)
            {
                List<SEID> result = new List<SEID>();
                DateTime now = GetTime();
                foreach(Spot spot in mReservedSpots)
                {
                    // Expired spots are skipped here but stay stored until ReserveSpot removes
                    // them.
                    if (Expired(spot, now))
                        continue;
                    result.Add(spot.User);
                }
                return result;
            }
        }

        public List<Spot> GetSpotsForTesting()
        {
            return new List<Spot>(mReservedSpots.ToArray());
        }

        public Dictionary<string, Spot> GetSpotDictionaryForTesting()
        {
            // Returns the live internal dictionary, not a copy.
            return mSpotsByUser;
        }

        bool Expired(Spot spot, DateTime now)
        {
            // The comparison is strict, so a spot is still valid at exactly its expiration time.
            return spot.Expiration < now;
        }

        void AddSpot(SEID user, DateTime now)
        {
            Spot spot = new Spot();
            spot.User = user;
            spot.Expiration = now + TimeSpan.FromMinutes(mLeaseTimeInMinutes);
            mReservedSpots.Enqueue(spot);
            // Dictionary.Add throws on a duplicate key, and ReserveSpot calls this only when the
            // user has no entry.
            mSpotsByUser.Add(user.Data, spot);
            mLog.InfoFormat("{0} reserved until {1}", user.Data, spot.Expiration.ToLongTimeString());
        }

        void RemoveSpotsUntil(Spot spot)
        {
            Spot temp;
            do
            {
                temp = mReservedSpots.Dequeue();
                // The target spot is dequeued but kept in the dictionary, because RenewSpot puts
                // it back at the tail of the queue.
                if (temp == spot)
                    continue;
                mSpotsByUser.Remove(temp.User.Data);
                mLog.InfoFormat("{0} removed because the reservation must be expired. {1}", temp.User.Data, temp.Expiration.ToLongTimeString());

            } while (temp != spot);
        }

        void RemoveFirstSpot()
        {
            Spot temp = mReservedSpots.Dequeue();
            mSpotsByUser.Remove(temp.User.Data);
            mLog.InfoFormat("{0} removed because the reservation expired. {1}", temp.User.Data, temp.Expiration.ToLongTimeString());
        }

        void RenewSpot(Spot spot, DateTime now)
        {
            spot.Expiration = now + TimeSpan.FromMinutes(mLeaseTimeInMinutes);
            mReservedSpots.Enqueue(spot);
            mLog.InfoFormat("{0} renewed until {1}", spot.User.Data, spot.Expiration.ToLongTimeString());
        }

        DateTime GetTime()
        {
            // MinValue means no test time was set, so the local clock is used.
            if (mTime == DateTime.MinValue)
                return DateTime.Now;
            return mTime;
        }

        int mLeaseTimeInMinutes;
        int mMaxSpots;
        object mLock = new object();
        Queue<Spot> mReservedSpots = new Queue<Spot>();
        Dictionary<string, Spot> mSpotsByUser = new Dictionary<string, Spot>();

        DateTime mTime = DateTime.MinValue;
        static readonly ILog mLog = LogManager.GetLogger("FloatingLicense");
    }
}
