/*
 * Holds one transaction's own locks, possibly null, plus the locks of every other transaction.
 */
using System.Collections.Generic;

namespace Codice.CM.Server.Lock
{
    public class RepLocks
    {
        public TransactionLocks TrLocks;

        public List<TransactionLocks> OtherLocks =
            new List<TransactionLocks>();
    }
}
