/*
 * Tracks the ordered phases of a sync operation and derives the final counters from them. Pushing
 * a phase marks the previous one completed. GetUpdates first adds the download, processing and
 * upload phases driven by the registered progress providers, then returns the phases not yet
 * shown. The phase list, the status and the exception are read and written under one lock.
 */
using System.Collections.Generic;
using System;

namespace Codice.Foreign
{
    public class StatusContainer
    {
        public SyncResult Result
        {
            get
            {
                if (mSyncResult == null)
                    mSyncResult = new SyncResult();

                // The counters are recomputed from the phases on every read, with a missing phase
                // counting as 0, and the same SyncResult instance is returned each time.
                mSyncResult.Objects = GetCurrentFromIdentifier(PhaseIdentifier.Downloading);
                mSyncResult.PulledChangesets = GetCurrentFromIdentifier(PhaseIdentifier.Importing);
                mSyncResult.PushedChangesets = GetCurrentFromIdentifier(PhaseIdentifier.Exporting);

                return mSyncResult;
            }
        }

        public SyncReport PullReport { get { return mPullReport; } }
        public SyncReport PushReport { get { return mPushReport; } }

        public System.Exception Exception
        {
            get
            {
                lock (mLock)
                {
                    return mException;
                }
            }
            set
            {
                lock (mLock)
                {
                    mException = value;
                }
            }
        }

        public SyncStatus Status
        {
            get
            {
                lock (mLock)
                {
                    return mStatus;
                }
            }
            set
            {
                lock (mLock)
                {
                    mStatus = value;
                }
            }
        }

        public bool HasCleaned
        {
            get
            {
                lock (mLock)
                {
                    return mbHasCleaned;
                }
            }
        }

        public List<SyncPhase> GetUpdates()
        {
            CheckUncontrolledPhases();

            List<SyncPhase> updates = new List<SyncPhase>();

            lock (mLock)
            {
                // Walks the phases in order. Each unshown completed phase is returned and marked
                // shown. The first unshown incomplete phase is returned unmarked and ends the
                // walk, so it is reported again on the next call. Example: with A shown, B
                // completed and C running, the call gives [B, C], and the next call gives [C].
                foreach (SyncPhase phase in mPhaseList)
                {
                    if (!phase.IsShown)
                    {
                        updates.Add(phase);

                        if (!phase.IsCompleted)
                            return updates;

                        phase.SetAsShown();
                    }
                }
            }

            return updates;
        }

        public void Push(SyncPhase phase)
        {
            lock (mLock)
            {
                mPhaseList.Add(phase);

                // The first phase has no predecessor to complete. After that, each Push completes
                // the phase pushed just before it, which is how phases finish without explicit
                // calls.
                if (mPhaseList.Count == 1)
                    return;

                mPhaseList[mPhaseList.Count - 2].SetAsCompleted();
            }
        }

        public void Clean()
        {
            lock (mLock)
            {
                // Keeps only the first phase. This needs at least one phase, since on an empty
                // list the count argument becomes -1 and RemoveRange throws.
                mPhaseList.RemoveRange(1, mPhaseList.Count - 1);
                mbHasCleaned = true;
            }
        }

        internal void SetDownloadProgress(SyncPhase.IStatusProvider downloadProgress)
        {
            mDownloadProgress = downloadProgress;
        }

        internal void SetUploadProgress(SyncPhase.IStatusProvider uploadProgress)
        {
            mUploadProgress = uploadProgress;
        }

        void CheckUncontrolledPhases()
        {
            CheckDownloadPhase();
            CheckProcessingPhase();
            CheckUploadPhase();
        }

        void CheckDownloadPhase()
        {
            // A Downloading phase appears only once its provider reports a nonzero current count,
            // and it is never added twice.
            if (!CheckNewRunningProgress(mDownloadProgress, PhaseIdentifier.Downloading))
                return;

            SyncPhase phase = new SyncPhase(
                PhaseIdentifier.Downloading,
                mDownloadProgress,
                false);

            Push(phase);
        }

        void CheckProcessingPhase()
        {
            if (GetPhaseFromIdentifier(PhaseIdentifier.Processing) != null)
                return;

            // Processing starts only after a Downloading phase exists and its current count has
            // reached its total.
            SyncPhase downloadingPhase = GetPhaseFromIdentifier(PhaseIdentifier.Downloading);

            if (downloadingPhase == null)
                return;

            // If all the objects have been downloaded, start the processing phase (indeterminate) 
            // to ensure Plastic knows everything has not stopped
            if (downloadingPhase.Current != downloadingPhase.Total)
                return;

            SyncPhase phase = new SyncPhase(PhaseIdentifier.Processing, true);

            Push(phase);
        }

        void CheckUploadPhase()
        {
            if (!CheckNewRunningProgress(mUploadProgress, PhaseIdentifier.Uploading))
                return;

            // The upload phase is flagged as data size. If the provider already reports current
            // equal to total when the phase is first created, the phase is completed right after
            // being pushed.
            SyncPhase phase = new SyncPhase(
                PhaseIdentifier.Uploading,
                mUploadProgress,
                true);

            Push(phase);

            // If it's the last object: consider it fully uploaded
            // and mark the phase as completed.
            if (mUploadProgress.GetCurrent() != mUploadProgress.GetTotal())
                return;

            phase.SetAsCompleted();
        }

        /// <summary>
        /// Returns true only when a provider is registered, has made progress, and no phase with
        /// that identifier exists yet. This keeps each automatic phase to a single instance.
        /// </summary>
        bool CheckNewRunningProgress(SyncPhase.IStatusProvider statusProvider, PhaseIdentifier phaseId)
        {
            if (statusProvider == null)
                return false;

            if (statusProvider.GetCurrent() == 0)
                return false;

            if (GetPhaseFromIdentifier(phaseId) != null)
                return false;

            return true;
        }

        internal SyncPhase GetPhaseFromIdentifier(PhaseIdentifier phaseIdentifier)
        {
            lock (mLock)
            {
                // Returns the first match, so later phases with a duplicate identifier are
                // ignored.
                foreach (SyncPhase phase in mPhaseList)
                {
                    if (phase.Name == phaseIdentifier)
                        return phase;
                }
            }

            return null;
        }

        long GetCurrentFromIdentifier(PhaseIdentifier phaseIdentifier)
        {
            SyncPhase phase = GetPhaseFromIdentifier(phaseIdentifier);

            if (phase == null)
                return 0;

            return phase.Current;
        }

        List<SyncPhase> mPhaseList = new List<SyncPhase>();

        SyncStatus mStatus = SyncStatus.Nothing;
        System.Exception mException;

        SyncPhase.IStatusProvider mDownloadProgress;
        SyncPhase.IStatusProvider mUploadProgress;

        bool mbHasCleaned;

        SyncResult mSyncResult;

        readonly object mLock = new object();

        readonly SyncReport mPullReport = new SyncReport();
        readonly SyncReport mPushReport = new SyncReport();
    }
}
