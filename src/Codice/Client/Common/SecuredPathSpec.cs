/*
 * A serializable repository object spec that adds a path, a tag and branch ids.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    [Serializable]
    public class SecuredPathSpec : RepObjectSpec
    {
        public string path;
        public string tag;
        public long[] branches;
    }
}
