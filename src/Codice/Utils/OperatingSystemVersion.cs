using System;

namespace Codice.Utils
{
    /// <summary>
    /// The Windows version the process runs on, as an OSVersion member. A server version shares
    /// its number with the desktop one (5.2 is Win2003, 6.0 Vista, 6.1 Win7), and every version
    /// from 6.2 on is Win8. Off Windows it is Win32s, the lowest member, so any "from this
    /// Windows version on" check fails there.
    /// </summary>
    public static class OperatingSystemVersion
    {
        public static OSVersion Current
        {
            get
            {
                if (mCurrent == null)
                    mCurrent = Calculate(Environment.OSVersion);

                return mCurrent.Value;
            }
        }

        static OSVersion Calculate(OperatingSystem os)
        {
            Version version = os.Version;

            switch (os.Platform)
            {
                case PlatformID.Win32Windows:
                    if (version.Minor < 10)
                        return OSVersion.Win95;
                    if (version.Minor < 90)
                        return OSVersion.Win98;
                    return OSVersion.WinME;

                case PlatformID.WinCE:
                    return OSVersion.WinCE;

                case PlatformID.Win32NT:
                    return CalculateNT(version);

                default:
                    return OSVersion.Win32s;
            }
        }

        static OSVersion CalculateNT(Version version)
        {
            if (version.Major <= 3)
                return OSVersion.WinNT351;
            if (version.Major == 4)
                return OSVersion.WinNT4;

            if (version.Major == 5)
            {
                if (version.Minor == 0)
                    return OSVersion.Win2000;
                if (version.Minor == 1)
                    return OSVersion.WinXP;
                return OSVersion.Win2003;
            }

            if (version.Major == 6)
            {
                if (version.Minor == 0)
                    return OSVersion.Vista;
                if (version.Minor == 1)
                    return OSVersion.Win7;
            }

            return OSVersion.Win8;
        }

        static OSVersion? mCurrent;
    }
}
