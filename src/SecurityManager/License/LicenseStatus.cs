/*
 * Outcome of LicenseStatusChecker: validity, the failure exception and log text, and the
 * days-expired marking flag.
 */
using System;

namespace SecurityManager.License
{
    class LicenseStatus
    {
        internal bool Valid;
        internal bool SetLimitedByDaysExpired;
        internal Exception Exception;
        internal string LogError;
    }
}
