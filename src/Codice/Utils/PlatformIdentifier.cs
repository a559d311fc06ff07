/*
 * Answers OS and architecture questions and caches each answer in a static pair of flags: an
 * initialized flag and a value. The first call asks RuntimeInformation and later calls return the
 * cached value. InitForTesting marks the three OS flags as initialized with a chosen OS, so real
 * detection is skipped until CleanForTesting resets them.
 */
using System;
using System.Runtime.InteropServices;
namespace Codice.Utils
{
    public class PlatformIdentifier
    {
        public static bool IsWindows()
        {
            // There is no locking. Concurrent first calls each compute the same value from
            // RuntimeInformation and store it.
            if (bIsWindowsInitialized)
                return bIsWindows;
            bIsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            bIsWindowsInitialized = true;
            return bIsWindows;
        }

        public static bool IsLinux()
        {
            if (bIsLinuxInitialized)
                return bIsLinux;
            bIsLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
            bIsLinuxInitialized = true;
            return bIsLinux;
        }

        public static bool IsMac()
        {
            if (bIsMacInitialized)
                return bIsMac;
            bIsMac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
            bIsMacInitialized = true;
            return bIsMac;
        }

        public static bool IsArm64()
        {
            if( bIsArm64Initialized )
                return bIsArm64;
            bIsArm64 = RuntimeInformation.OSArchitecture == Architecture.Arm64;
            bIsArm64Initialized = true;
            return bIsArm64;
        }

        /// <summary>
        /// Not cached: the Mono.Runtime type is looked up on every call.
        /// </summary>
        public static bool IsRunningUnderMono()
        {
            Type t = Type.GetType("Mono.Runtime");
            return t != null;
        }

        /// <summary>
        /// Resets only the three OS pairs; the cached Arm64 answer survives.
        /// </summary>
        public static void CleanForTesting()
        {
            bIsWindowsInitialized = false;
            bIsWindows = false;

            bIsMacInitialized = false;
            bIsMac = false;

            bIsLinuxInitialized = false;
            bIsLinux = false;
        }

        /// <summary>
        /// For example, InitForTesting(Linux) makes IsLinux true and IsWindows and IsMac false
        /// without querying the runtime.
        /// </summary>
        public static void InitForTesting(OSTypeForTesting os)
        {
            CleanForTesting();

            bIsWindowsInitialized = true;
            bIsMacInitialized = true;
            bIsLinuxInitialized = true;

            // A value outside the three cases leaves all three OS answers false but marked as
            // initialized.
            switch (os)
            {
                case OSTypeForTesting.Windows:
                    bIsWindows = true;
                    break;
                case OSTypeForTesting.OSX:
                    bIsMac = true;
                    break;
                case OSTypeForTesting.Linux:
                    bIsLinux = true;
                    break;
            }
        }

        public enum OSTypeForTesting
        {
            Windows,
            OSX,
            Linux
        }

        static bool bIsWindowsInitialized = false;
        static bool bIsWindows = false;

        static bool bIsMacInitialized = false;
        static bool bIsMac = false;

        static bool bIsLinux = false;
        static bool bIsLinuxInitialized = false;

        static bool bIsArm64Initialized = false;
        static bool bIsArm64 = false;
    }
}
