using System.Collections.Generic;

namespace Codice.CM.Server
{
    /// <summary>
    /// Process-wide holder for the IMergeRequestEnabledForOrganization
    /// implementation.
    ///
    /// Until one of the Initialize* methods has run, Get() returns
    /// null.
    /// </summary>
    public class MergeRequestEnabledForOrganization
        : IMergeRequestEnabledForOrganization
    {
        // Treats every org as enabled.
        public static void InitializeForAll()
        {
            mInstance = new MergeRequestEnabledForOrganization(true, null);
        }

        // Installs the set of orgs that have merge requests enabled.
        public static void Initialize(HashSet<uint> orgsWithMergeRequests)
        {
            // The caller's set is stored by reference, so later changes to it change which orgs
            // report enabled.
            mInstance = new MergeRequestEnabledForOrganization(
                false, orgsWithMergeRequests);
        }

        /// <summary>
        /// Returns null until InitializeForAll or Initialize has run, and again after
        /// ResetForTesting.
        /// </summary>
        public static IMergeRequestEnabledForOrganization Get()
        {
            return mInstance;
        }

        // Test-only reset; restores the "never initialized" state.
        public static void ResetForTesting()
        {
            mInstance = null;
        }

        private MergeRequestEnabledForOrganization(
            bool bIsEnabledForAll,
            HashSet<uint> orgsWithMergeRequests)
        {
            mbIsEnabledForAll = bIsEnabledForAll;
            mOrgsWithMergeRequests = orgsWithMergeRequests;
        }

        bool IMergeRequestEnabledForOrganization.IsEnabled(uint orgId)
        {
            // With the all-orgs flag set, the set is never read, which is why InitializeForAll can
            // pass null for it.
            return mbIsEnabledForAll
                || mOrgsWithMergeRequests.Contains(orgId);
        }

        private readonly bool mbIsEnabledForAll;
        private readonly HashSet<uint> mOrgsWithMergeRequests;

        /// <summary>
        /// Each Initialize call replaces the holder wholesale; the last call wins.
        /// </summary>
        private static MergeRequestEnabledForOrganization mInstance;
    }
}
