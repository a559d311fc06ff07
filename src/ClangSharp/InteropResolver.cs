namespace ClangSharp
{
    /// <summary>
    /// Gives the libclang binding of the process; the native library is loaded on first call.
    /// </summary>
    public static class InteropResolver
    {
        public static ClangInterop GetInterop()
        {
            return mInterop;
        }

        static readonly ClangInterop mInterop = new ClangInterop();
    }
}
