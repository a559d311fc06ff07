/*
 * A revision spec that names a revision by id, -1 by default.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class RevIdUserRevSpec : BaseRevSpec
    {
        public long RevisionId = -1;
    }
}
