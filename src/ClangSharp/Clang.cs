/*
 * Exposes two libclang process-wide settings through the interop resolver: a write-only
 * crash-recovery switch, and a version string fetched once and cached.
 */
using ClangSharp.Interop;

namespace ClangSharp
{
    public static class Clang
    {
        public static bool CrashRecovery
        {
            set => InteropResolver.GetInterop()
                .clang_toggleCrashRecovery(value ? 1U : 0U);
        }

        public static string Version
        {
            get
            {
                // A null string is not cached, so the next read fetches it again.
                return _version ?? (_version = InteropResolver.GetInterop().clang_getClangVersion()
                    .ManagedString);
            }
        }

        private static string _version;
    }
}
