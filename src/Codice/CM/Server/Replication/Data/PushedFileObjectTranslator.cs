/*
 * Translates source file revision ids to the destination ids recorded from pushed files; an id
 * with no recorded translation yields -1.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data;

namespace Codice.CM.Server.Replication.Data
{
    internal class PushedFileObjectTranslator :
        IObjectTranslator
    {
        public long Translate(long srcFileRevId)
        {
            long dstFileRevId;
            if (mDstIdBySrcId.TryGetValue(srcFileRevId, out dstFileRevId))
            {
                return dstFileRevId;
            }

            return -1;
        }

        internal void AddTranslation(PushedFile pushedRev)
        {
            // Dictionary.Add throws if the same source revision is added twice.
            mDstIdBySrcId.Add(pushedRev.SrcRevInfo.Id, pushedRev.DstRevId);
        }

        private Dictionary<long, long> mDstIdBySrcId = new Dictionary<long, long>();
    }
}
