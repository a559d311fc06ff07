/*
 * A RevisionInfo whose CheckedOut always reports true.
 */
using Codice.CM.Common;

namespace Codice.CM.Server.Merge
{
    internal class LocallyChangedRevisionInfo : RevisionInfo
    {
        public override bool CheckedOut { get { return true; } }
    }
}
