/*
 * Picks one node reader by platform (Windows, then Mac, otherwise Linux), building it on the first
 * request and returning that same instance afterwards.
 */
using Codice.Utils;

namespace Codice.Client.Common.FsNodeReaders
{
    public static class DefaultFsNodeReader
    {
        public static FsReader.IFsNodeReader GetDefaultReader()
        {
            if (mDefaultReader == null)
                mDefaultReader = BuildDefaultReader();

            return mDefaultReader;
        }

        static FsReader.IFsNodeReader BuildDefaultReader()
        {
            if (PlatformIdentifier.IsWindows())
                return new WindowsFsNodeReader();

            if (PlatformIdentifier.IsMac())
                return new MacFsNodeReader();

            return new LinuxFsNodeReader();
        }

        static FsReader.IFsNodeReader mDefaultReader;
    }
}
