namespace Codice.Foreign
{
    /// <summary>
    /// Pull or Push phase
    /// </summary>
    public class SyncPhase
    {
        /// <summary>
        /// Plastic phase identifiers. This is used by the different targets to map the git phases into Plastic ones.
        /// </summary>
        public PhaseIdentifier Name { get { return mName; } }

        /// <summary>
        /// True if the progress of the phase is indeterminate.
        /// </summary>
        public bool IsIndeterminate { get { return mIndeterminate; } }

        /// <summary>
        /// Returns true if the phase has been fully executed
        /// </summary>
        public bool IsCompleted
        {
            get
            {
                lock (mLock)
                {
                    return mCompleted;
                }
            }
        }

        /// <summary>
        /// Returns true if the phase has been shown to the user.
        /// </summary>
        public bool IsShown
        {
            get
            {
                lock (mLock)
                {
                    return mShown;
                }
            }
        }

        /// <summary>
        /// The 'Total' represent a data size. Ex: Uploading phase
        /// </summary>
        public bool IsDataSize
        {
            get
            {
                lock (mLock)
                {
                    return mbIsDataSize;
                }
            }
        }

        /// <summary>
        /// Total number of elements accepted as part of the phase
        /// </summary>
        public long Total
        {
            get
            {
                // With a provider, its values win and mTotal is ignored, so SetStatus has no
                // effect on such phases.
                if (mStatusProvider != null)
                    return mStatusProvider.GetTotal();

                lock (mLock)
                {
                    return mTotal;
                }
            }
        }

        /// <summary>
        /// Current number of elements processed. If the phase is completed, Total will be returned.
        /// </summary>
        public long Current
        {
            get
            {
                // A completed phase reports its total. For example, 900 of 1000 bytes shows as
                // 1000 once completed.
                if (mCompleted)
                    return Total;

                if (mStatusProvider != null)
                    return mStatusProvider.GetCurrent();

                lock (mLock)
                {
                    return mCurrentItem;
                }
            }
        }

        /// <summary>
        /// Name of the last item processed
        /// </summary>
        public string CurrentItemName
        {
            get
            {
                lock (mLock)
                {
                    return mCurrentItemName;
                }
            }
            set
            {
                lock (mLock)
                {
                    mCurrentItemName = value;
                }
            }
        }

        public SyncPhase(
            PhaseIdentifier name,
            long total)
            : this(name, false)
        {
            mTotal = total;
        }

        public SyncPhase(
            PhaseIdentifier name,
            IStatusProvider statusProvider, 
            bool bIsDataSize)
            : this(name, false)
        {
            mStatusProvider = statusProvider;
            mbIsDataSize = bIsDataSize;
        }

        string mCurrentItemName = string.Empty;

        object mLock = new object();

        public SyncPhase(
            PhaseIdentifier name,
            bool indeterminate)
        {
            mName = name;
            mIndeterminate = indeterminate;
        }

        /// <summary>
        /// Reduces the total by the discarded items. A total of 50 with 5 discarded reports 45 for
        /// both Total and Current.
        /// </summary>
        public void SetAsCompletedWithDiscarded(int nDiscarded)
        {
            lock (mLock)
            {
                mTotal -= nDiscarded;
                mCompleted = true;
            }
        }

        public void SetAsCompleted()
        {
            lock (mLock)
            {
                mCompleted = true;
            }
        }

        public void SetAsShown()
        {
            lock (mLock)
            {
                mShown = true;
            }
        }

        public void SetCurrentStatus(long current)
        {
            // -1 means "keep the current total", so a total of -1 can never be stored.
            SetStatus(current, -1);
        }

        public void SetStatus(long current, long total)
        {
            lock (mLock)
            {
                mCurrentItem = current;

                if (total == -1)
                    return;

                mTotal = total;
            }
        }

        /// <summary>
        /// Polled on every read of Total or Current, so implementations should return live
        /// counters.
        /// </summary>
        public interface IStatusProvider
        {
            long GetTotal();
            long GetCurrent();
        }

        PhaseIdentifier mName;
        bool mbIsDataSize;
        bool mCompleted;
        bool mShown;
        bool mIndeterminate;
        long mCurrentItem;
        long mTotal;
        IStatusProvider mStatusProvider;
    }
}
