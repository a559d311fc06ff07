/*
 * Builds the plain Exception raised when an operation uses a transaction id that has already
 * finished, with that id put into the message.
 */
using System;

namespace Codice.CM.Server.Transactions
{
    public static class FinishedTransactionErrorBuilder
    {
        public static Exception BuildError(Guid trId)
        {
            return new Exception(string.Format(
                "Trying to use a previously finished transaction. " +
                "Invalid transaction found {0}. Aborting operation",
                trId));
        }
    }
}
