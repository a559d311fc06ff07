/*
 * Declares transaction control by Guid: commit, rollback, a finished check, and lists of running
 * or abandoned transaction ids, either server-wide or narrowed to one organization or one
 * repository.
 */
namespace Codice.CM.Server
{
    public interface ITransactionOperations
    {
        void CommitTransaction(System.Guid TransactionId);
        void RollbackTransaction(System.Guid TransactionId);

        bool IsAlreadyFinishedTransaction(System.Guid trId);

        System.Collections.Generic.List<System.Guid> FindAbandonedTransactions();

        System.Collections.Generic.List<System.Guid> GetRunningTransactions();
        System.Collections.Generic.List<System.Guid> GetRunningTransactionsForOrganization(uint orgId);
        System.Collections.Generic.List<System.Guid> GetRunningTransactionsForRepository(
            uint orgId, Codice.CM.Common.RepId repId);
    }
}
