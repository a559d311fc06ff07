/*
 * Reads the transaction timeout from server configuration in milliseconds, computing it once, then
 * caching it and logging it on first use.
 */
using Codice.CM.Server.Configuration;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    internal class TransactionTimeoutConfig
    {
        internal TransactionTimeoutConfig(ServerConfigData data)
        {
            mData = data;
        }

        internal int GetTransactionTimeout()
        {
            // The value -1 means not yet computed; later calls return the cached value without
            // logging again.
            if (mTransactionTimeout == -1)
            {
                mTransactionTimeout = DoGetTransactionTimeout();

                ILog log = LogManager.GetLogger("Transaction");
                log.InfoFormat("Transaction timeout -> {0}ms", mTransactionTimeout);
            }

            return mTransactionTimeout;
        }

        /// <summary>
        /// The configured value is in seconds, so "300" gives 300000. Null, empty or unparsable
        /// text gives the 120000 default. Any smaller result is also raised to the default unless
        /// HackTransactionMode is active: "30" gives 30000, which becomes 120000, while "-5" gives
        /// -5000, which also becomes 120000.
        /// </summary>
        int DoGetTransactionTimeout()
        {
            string transactionTimeout = mData.TransactionTimeout;
            if (transactionTimeout == null || transactionTimeout == string.Empty)
                return TRANSACTION_ABANDONED_TIME;

            try
            {
                int retVal = int.Parse(transactionTimeout);
                retVal = retVal * 1000;

                if (retVal < TRANSACTION_ABANDONED_TIME &&
                    !HackTransactionMode.Active())
                    return TRANSACTION_ABANDONED_TIME;

                return retVal;
            }
            catch
            {
                return TRANSACTION_ABANDONED_TIME;
            }
        }

        // the default transaction timeout if unset in server.conf
        const int TRANSACTION_ABANDONED_TIME = 120000;

        readonly ServerConfigData mData;
        int mTransactionTimeout = -1;
    }
}
