/*
 * Describes a secured path with its tag and branch ids; the extended form adds branch names.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class SecuredPathInfo : RepObjectInfo
    {
        public string Path;
        public string Tag;
        public long[] BrIds;
    }

    [Serializable]
    public class ExtendedSecuredPathInfo : SecuredPathInfo
    {
        public string[] BrNames;
    }
}
