using ClangSharp.Interop;

namespace ClangSharp
{
    /// <summary>
    /// The libclang calls made outside the translation units, under their libclang names.
    /// </summary>
    public class ClangInterop
    {
        public void clang_toggleCrashRecovery(uint isEnabled)
        {
            clang.toggleCrashRecovery(isEnabled);
        }

        public ClangString clang_getClangVersion()
        {
            using (CXString version = clang.getClangVersion())
                return new ClangString(version.ToString());
        }

        /// <summary>
        /// A libclang string already copied to managed memory.
        /// </summary>
        public class ClangString
        {
            public string ManagedString { get; }

            internal ClangString(string value)
            {
                ManagedString = value;
            }
        }
    }
}
