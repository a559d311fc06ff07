/*
 * Decides whether an Active Directory user account is currently locked out by comparing the user's
 * lockoutTime with the domain's lockout policy. ReloadSettingsIfNecessary refreshes a cached
 * policy snapshot, read from the domain object, at most once per reload interval. IsAccountLocked
 * reads that snapshot under the same lock and does no LDAP work itself. Until the first reload,
 * the empty policy has a threshold of zero, so no account is reported as locked.
 */
using System;

using Novell.Directory.Ldap;

namespace Codice.CM.Server.LdapProvider
{
    internal class AdAccountLockoutCheck
    {
        internal AdAccountLockoutCheck(TimeSpan reloadInterval)
        {
            mReloadInterval = reloadInterval;
        }

        internal void ReloadSettingsIfNecessary(
            LdapConnection connection,
            LdapConnectionSettings connectionSettings,
            LdapSearchConstraints searchConstraints,
            DateTimeOffset utcNow)
        {
            lock (mDomainSettingsLock)
            {
                // Because Empty has FetchTime at MinValue, the first call always queries the
                // domain.
                if (utcNow - mDomainSettings.FetchTime <= mReloadInterval)
                    return;

                ILdapSearchResults domainResultSearch =
                    LdapOperations.SearchWithoutProcessResult(
                        connection,
                        connectionSettings,
                        "(objectClass=domain)",
                        searchConstraints);

                LdapEntry foundDomain = LdapOperations.GetNextEntry(domainResultSearch);
                // The new snapshot is swapped in as a whole value, so readers see either the old
                // policy or the new one, never a mix.
                mDomainSettings =
                    DomainSettings.BuildFromDomainEntry(utcNow, foundDomain);
            }
        }

        internal bool IsAccountLocked(LdapEntry userEntry, DateTimeOffset utcNow)
        {
            DomainSettings domainSettings;
            // The struct is copied under the lock so that the checks below use one consistent
            // policy even if a reload runs at the same time.
            lock (mDomainSettingsLock)
            {
                domainSettings = mDomainSettings;
            }

            // A threshold of zero means lockout is disabled for the domain.
            if (domainSettings.LockoutThreshold == 0)
                return false;

            string lockoutTimeStr =
                AttributeResolver.GetAttribute(
                    "lockoutTime",
                    userEntry)?.StringValue;

            if (!long.TryParse(lockoutTimeStr, out long lockoutTime))
                return false;

            // A lockoutTime of zero means the account is not locked out.
            if (lockoutTime == 0)
                return false;

            // Set when lockoutDuration was long.MinValue: the lockout lasts until the account is
            // unlocked, and adding this duration would overflow anyway.
            if (domainSettings.LockoutDuration == TimeSpan.MaxValue)
                return true;

            // lockoutTime is a Windows file time, counted in 100-nanosecond ticks since 1601.
            DateTimeOffset lockoutTimeDate = DateTime.FromFileTimeUtc(lockoutTime);

            try
            {
                return utcNow < lockoutTimeDate.Add(domainSettings.LockoutDuration);
            }
            catch (ArgumentOutOfRangeException)
            {
                // The lockout end lies past the largest representable date, so the account is
                // treated as still locked.
                return true;
            }
        }

        readonly TimeSpan mReloadInterval;
        readonly object mDomainSettingsLock = new object();
        DomainSettings mDomainSettings = DomainSettings.Empty;

        readonly struct DomainSettings
        {
            static TimeSpan ConvertAdPolicyInterval(string adValue)
            {
                if (string.IsNullOrEmpty(adValue))
                    return TimeSpan.Zero;

                if (!long.TryParse(adValue, out long timeSpanValue))
                    return TimeSpan.Zero;

                // Active Directory uses this value to mean a lockout that never expires.
                if (timeSpanValue == long.MinValue)
                    return TimeSpan.MaxValue;

                // Policy intervals are stored as negative tick counts. For example, "-18000000000"
                // becomes a 30-minute duration.
                return TimeSpan.FromTicks(timeSpanValue).Duration();
            }

            internal static readonly DomainSettings Empty = new()
            {
                FetchTime = DateTimeOffset.MinValue,
                LockoutThreshold = 0,
                LockoutDuration = TimeSpan.Zero,
            };

            public DateTimeOffset FetchTime { get; private init; }
            public int LockoutThreshold { get; private init; }
            public TimeSpan LockoutDuration { get; private init; }

            public static DomainSettings BuildFromDomainEntry(DateTimeOffset now, LdapEntry entry)
            {
                // The fetch time is still stamped, so a missing domain entry is not queried again
                // until the interval has passed.
                if (entry == null)
                    return new DomainSettings()
                    {
                        FetchTime = now,
                        LockoutThreshold = Empty.LockoutThreshold,
                        LockoutDuration = Empty.LockoutDuration,
                    };

                string lockoutThresholdStr =
                    AttributeResolver.GetAttribute(
                        "lockoutThreshold",
                        entry)?.StringValue;

                string lockoutDurationStr =
                    AttributeResolver.GetAttribute(
                        "lockoutDuration",
                        entry)?.StringValue;

                return new DomainSettings()
                {
                    FetchTime = now,
                    LockoutThreshold =
                        int.TryParse(lockoutThresholdStr, out int lockoutThreshold) ?
                            lockoutThreshold : 0,
                    LockoutDuration = ConvertAdPolicyInterval(lockoutDurationStr),
                };
            }
        }
    }
}
